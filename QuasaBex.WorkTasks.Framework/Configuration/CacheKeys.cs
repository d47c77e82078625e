using System.Diagnostics;

namespace QuasaBex.WorkTasks.Framework.Configuration
{
    /// <summary>
    /// Central Mapping for Cache Keys
    /// </summary>
    [DebuggerNonUserCode]
    public static class CacheKeys
    {
        /// <summary>
        /// WorkTasksCache_FillForms
        /// </summary>
        public const string FillForms = "WorkTasksCache_FillForms";

        /// <summary>
        /// WorkTasksCache_FormPageDefaults
        /// </summary>
        public const string FormPageDefaults = "WorkTasksCache_FormPageDefaults";

        /// <summary>
        /// WorkTasksCache_WorkItems
        /// </summary>
        public const string WorkItems = "WorkTasksCache_WorkItems";

        /// <summary>
        /// WorkTasksCache_Queue
        /// </summary>
        public const string Queue = "WorkTasksCache_Queue";

        /// <summary>
        /// WorkTasksCache_FormLookupData
        /// </summary>
        public const string FormLookupData = "WorkTasksCache_FormLookupData";

        /// <summary>
        /// WorkTasksCache_FormGridData
        /// </summary>
        public const string FormGridData = "WorkTasksCache_FormGridData";

        /// <summary>
        /// WorkTasksCache_FormsCustomFiles
        /// </summary>
        public const string FormsCustomFiles = "WorkTasksCache_FormsCustomFiles";

        /// <summary>
        /// WorkTasksCache_OutboxCount
        /// </summary>
        public const string OutboxCount = "WorkTasksCache_OutboxCount";

        /// <summary>
        /// WorkTasksCache_DraftCount
        /// </summary>
        public const string DraftCount = "WorkTasksCache_DraftCount";

        /// <summary>
        /// WorkTasksCache_FormLinks
        /// </summary>
        public const string FormLinks = "WorkTasksCache_FormLinks";

        /// <summary>
        /// WorkTasksCache_InvokeFormWorkItemToBeRemoved
        /// </summary>
        public const string WorkItemToBeRemoved = "WorkTasksCache_InvokeFormWorkItemToBeRemoved";

        /// <summary>
        /// WorkTasksCache_WorkItemsSearched
        /// </summary>
        public const string WorkItemSearched = "WorkTasksCache_WorkItemsSearched";
    }
}
