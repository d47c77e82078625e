/*
 * Builds a queue view from a queue record. It copies the id, name, access rights and users, and
 * converts the queue's work items into WorkItemInfo entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using Newtonsoft.Json;

using QuasaBex.WorkTasks.Interfaces.DataObjects;

namespace QuasaBex.WorkTasks.ViewModels.ViewModelItems
{
    public class QueueItem
    {
        public QueueItem(QueueData queueData)
        {
            if (queueData == null)
            {
                throw new ArgumentNullException("queueData");
            }

            this.Id = queueData.Id;
            this.Name = queueData.Name;
            // Work items are ordered newest first by Timestamp and then converted. ToArray runs
            // the query once, so later changes to the record's list do not show up here.
            this.WorkItemDataList = queueData.WorkItemDataList.OrderByDescending(item => item.Timestamp).Select(item => new WorkItemInfo(item)).ToArray();
            this.AccessRights = queueData.AccessRightsData;
            // Users is assigned by reference, not copied.
            this.Users = queueData.Users;
        }

        public Guid Id { get; internal set; }

        public string Name { get; internal set; }

        public WorkItemInfo[] WorkItemDataList { get; internal set; }

        public QueueRuntimeAccessRightsData AccessRights { get; internal set; }

        public IEnumerable<UserData> Users { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
