/*
 * Looks up resource strings either in the culture set on Resources or in a culture the caller
 * passes, and returns an empty string instead of null when an entry is missing or empty.
 */
using System.Globalization;

namespace QuasaBex.WorkTasks.Localization
{
    using System.IO;
    using Properties;

    /// <summary>
    /// Localization manager
    /// </summary>
    public static class LocalizationManager
    {
        
        public static string GetLocalizedString(string label)
        {
            try
            {
                // If Resources.Culture is null, ResourceManager uses the thread's current UI
                // culture.
                var localizedString = Resources.ResourceManager.GetString(label, Resources.Culture);
                return string.IsNullOrEmpty(localizedString) ? string.Empty : localizedString;
            }
            catch (FileNotFoundException)
            {
                // Only a missing resource file is turned into an empty string; other exceptions
                // reach the caller.
                return string.Empty;
            }
        }

        public static string GetLocalizedString(string label, CultureInfo culture)
        {
            try
            {
                var localizedString = Resources.ResourceManager.GetString(label, culture);
                return string.IsNullOrEmpty(localizedString) ? string.Empty : localizedString;
            }
            catch (FileNotFoundException)
            {
                return string.Empty;
            }
        }
    }
}
