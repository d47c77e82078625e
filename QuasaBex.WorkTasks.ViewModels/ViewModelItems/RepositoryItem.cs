/*
 * Maps a repository record to a name/value pair for display and JSON serialization, with Name from
 * the display name and Value from the instance name.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using Newtonsoft.Json;

using QuasaBex.WorkTasks.Interfaces.DataObjects;

namespace QuasaBex.WorkTasks.ViewModels.ViewModelItems
{
    public class RepositoryItem
    {
        /// <summary>
        /// A null record throws ArgumentNullException before any property is set.
        /// </summary>
        public RepositoryItem(RepositoryData repositoryData)
        {
            if (repositoryData == null)
            {
                throw new ArgumentNullException("repositoryData");
            }
            this.Name = repositoryData.DisplayName;
            this.Value = repositoryData.InstanceName;
        }

        public string Name { get; set; }

        public string Value { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
