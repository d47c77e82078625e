using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    /// <summary>
    ///     Contains work item query result data.
    /// </summary>
    [DebuggerNonUserCode]
    public class WorkItemsResultData
    {
        #region Variables

        /// <summary>
        /// Starts empty so readers see no items rather than null, though the setter can still store
        /// null.
        /// </summary>
        private IEnumerable<WorkItemData> workItemDataList = new List<WorkItemData>();
        #endregion

        #region Properties

        /// <summary>
        ///     Work item list.
        /// </summary>
        public IEnumerable<WorkItemData> WorkItemDataList
        {
            get
            {
                return workItemDataList;
            }

            set
            {
                workItemDataList = value;
            }
        }

        /// <summary>
        ///     Product version.
        /// </summary>
        public string ProductVersion { get; set; }
        #endregion
    }
}
