using System.Diagnostics;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    /// <summary>
    /// The view and view model of a fill form with its parameters.
    /// </summary>
    [DebuggerNonUserCode]
    public class FillFormViewMetadata
    {
        public string ViewAndViewModel { get; set; }

        public string FormParameters { get; set; }
    }
}
