/*
 * Builds a fixed set of relative help page paths, each formed by appending an .htm file name to
 * one shared folder path. The values are computed once, during the class's static initialization,
 * and cannot change afterward. Each path names a single help page for one area of the application.
 */
namespace QuasaBex.WorkTasks.ViewModels
{
    #region

    using System.CodeDom.Compiler;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Resources;

    #endregion

    /// <summary>
    /// The debugger steps over members marked this way. The fields are static readonly rather than
    /// const because each value comes from a string.Format call at run time.
    /// </summary>
    [DebuggerNonUserCode()]
    internal static class ContextSensitiveHelpConstants
    {
        /// <summary>
        /// This is a const, so its compile-time value is available to every field initializer
        /// below, whatever the declaration order. Changing it moves all the paths at once. It has
        /// no trailing slash because each format string supplies the separator.
        /// </summary>
        public const string HelpContextFolderPath = "app/help/partial-layout";

        /// <summary>
        /// Example: with the folder above, this yields app/help/partial-layout/index.htm.
        /// InvariantCulture keeps the result independent of the current thread's culture.
        /// </summary>
        public static readonly string AppMenu =
            string.Format(
                CultureInfo.InvariantCulture,
                "{0}/index.htm",
                ContextSensitiveHelpConstants.HelpContextFolderPath);
        /// <summary>
        /// The remaining fields follow the same pattern with a numbered page file name. The numbers
        /// are used exactly as written, and no two fields here share a page.
        /// </summary>
        public static readonly string Configuration =
            string.Format(
                CultureInfo.InvariantCulture,
                "{0}/482278.htm",
                ContextSensitiveHelpConstants.HelpContextFolderPath);
        public static readonly string Login =
            string.Format(
                CultureInfo.InvariantCulture,
                "{0}/483594.htm",
                ContextSensitiveHelpConstants.HelpContextFolderPath);
        public static readonly string WorkItems =
            string.Format(
                CultureInfo.InvariantCulture,
                "{0}/483297.htm",
                ContextSensitiveHelpConstants.HelpContextFolderPath);
        public static readonly string FillForm =
            string.Format(
                CultureInfo.InvariantCulture,
                "{0}/482277.htm",
                ContextSensitiveHelpConstants.HelpContextFolderPath);
        public static readonly string SentItems =
            string.Format(
                CultureInfo.InvariantCulture,
                "{0}/482284.htm",
                ContextSensitiveHelpConstants.HelpContextFolderPath);
        public static readonly string Drafts =
            string.Format(
                CultureInfo.InvariantCulture,
                "{0}/520948.htm",
                ContextSensitiveHelpConstants.HelpContextFolderPath);
        public static readonly string Outbox =
            string.Format(
                CultureInfo.InvariantCulture,
                "{0}/482283.htm",
                ContextSensitiveHelpConstants.HelpContextFolderPath);
        /// <summary>
        /// Settings and InboxSettings resolve to different pages, so each must be chosen
        /// separately.
        /// </summary>
        public static readonly string Settings =
            string.Format(
                CultureInfo.InvariantCulture,
                "{0}/519971.htm",
                ContextSensitiveHelpConstants.HelpContextFolderPath);
        public static readonly string Logging =
            string.Format(
                CultureInfo.InvariantCulture,
                "{0}/492016.htm",
                ContextSensitiveHelpConstants.HelpContextFolderPath);
        public static readonly string Threshold =
            string.Format(
                CultureInfo.InvariantCulture,
                "{0}/571753.htm",
                ContextSensitiveHelpConstants.HelpContextFolderPath);
        public static readonly string Sync =
            string.Format(
                CultureInfo.InvariantCulture,
                "{0}/511113.htm",
                ContextSensitiveHelpConstants.HelpContextFolderPath);
        public static readonly string InboxSettings =
            string.Format(
                CultureInfo.InvariantCulture,
                "{0}/599341.htm",
                ContextSensitiveHelpConstants.HelpContextFolderPath);
        public static readonly string Notification =
            string.Format(
                CultureInfo.InvariantCulture,
                "{0}/519968.htm",
                ContextSensitiveHelpConstants.HelpContextFolderPath);
        /// <summary>
        /// This is the last entry. A new help context needs its own field in this form, because the
        /// class holds no lookup from names to pages.
        /// </summary>
        public static readonly string Queue =
            string.Format(
                CultureInfo.InvariantCulture,
                "{0}/608815.htm",
                ContextSensitiveHelpConstants.HelpContextFolderPath);
    }
}
