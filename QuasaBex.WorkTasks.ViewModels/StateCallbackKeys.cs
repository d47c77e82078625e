/*
 * Names the callbacks that signal the end of each application state as string constants. Being
 * const, the values are compiled into every assembly that uses them, so changing one needs those
 * assemblies rebuilt.
 */
using System.Diagnostics;

namespace QuasaBex.WorkTasks.ViewModels
{
    [DebuggerNonUserCode]
    public static class StateCallbackKeys
    {
        public const string Eula = "OnEulaDone";
        public const string Configuration = "OnConfigurationDone";
        public const string SyncHandler = "OnSyncHandlerDone";
        /// <summary>
        /// The work item, queue and fill form keys end in ListingDone rather than just Done.
        /// </summary>
        public const string WorkItem = "OnWorkItemListingDone";
        public const string Queue = "OnQueueListingDone";
        public const string FillForm = "OnFillFormListingDone";
        public const string Login = "OnLoginDone";
        public const string DashboardForm = "OnDashboardFormDone";
        public const string Outbox = "OnOutboxDone";
        public const string SentItems = "OnSentItemsDone";
        public const string Drafts = "OnDraftsDone";
    }
}
