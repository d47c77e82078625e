using System.Diagnostics;
using Newtonsoft.Json;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    /// <summary>
    ///     Contains information of runt-time access rights conditioned by a queue.
    /// </summary>
    [DebuggerNonUserCode]
    public class QueueRuntimeAccessRightsData
    {
        #region Properties

        /// <summary>
        ///     Indicates if the current user has access rights for picking the work item from a queue.
        /// </summary>
        [JsonProperty(PropertyName = "canPickItems")]
        public bool CanPickItems { get; set; }

        /// <summary>
        ///     Indicates if the current user has acces rights for recalling the work items allocated to other users.
        /// </summary>
        [JsonProperty(PropertyName = "canRecallAllocatedItems")]
        public bool CanRecallAllocatedItems { get; set; }

        /// <summary>
        ///     Indicates if the current user has access rights for putting back a picked work item to the same queue.
        /// </summary>
        [JsonProperty(PropertyName = "canPutBackInSameQueue")]
        public bool CanPutBackInSameQueue { get; set; }

        /// <summary>
        ///     Indicates if the current user has access rights for moving a work item to a different queue.
        /// </summary>
        [JsonProperty(PropertyName = "canMoveToDifferentQueue")]
        public bool CanMoveToDifferentQueue { get; set; }

        /// <summary>
        ///     This settings indicates if the allocation of work items to queue users is allowed. The authenticated User must have the proper rights for doing that.
        /// </summary>
        [JsonProperty(PropertyName = "canAllocateItems")]
        public bool CanAllocateItems { get; set; }

        /// <summary>
        ///     This settings indicates if changing the work item priority level is allowed in the queue. The authenticated User must have the proper rights for doing that.
        /// </summary>
        [JsonProperty(PropertyName = "canChangePriorityLevel")]
        public bool CanChangePriorityLevel { get; set; }
        #endregion
    }
}
