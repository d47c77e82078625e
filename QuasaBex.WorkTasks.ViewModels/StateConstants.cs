/*
 * Defines the string names of the application's states, such as EULA, main, login, outbox, help
 * and settings, as compile-time constants. As with any const, a changed value reaches other
 * assemblies only after they are rebuilt.
 */
using System.Diagnostics;

namespace QuasaBex.WorkTasks.ViewModels
{
    [DebuggerNonUserCode]
    public static class StateConstants
    {
        public const string EulaState = "EULA";
        public const string MainState = "MAIN";
        public const string ConfigurationState = "CONFIGURATION";
        public const string WorkItemState = "WORKITEM";
        public const string QueueState = "QUEUE";
        public const string FillFormState = "FILLFORM";
        public const string Login = "LOGIN";
        public const string DashboardForm = "DASHBOARDFORM";
        public const string SyncHandler = "SYNCHANDLER";
        public const string Outbox = "OUTBOX";
        public const string SentItems = "SENTITEMS";
        public const string Drafts = "DRAFTS";
        public const string Help = "HELP";
        public const string Settings = "SETTINGS";
    }
}
