using System.Collections.Generic;
using System.Diagnostics;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    /// <summary>
    /// The fill forms of a user with their page defaults, landing form and label.
    /// </summary>
    [DebuggerNonUserCode]
    public class FillFormMetadata
    {
        public IEnumerable<FillFormData> FillFormData { get; set; }

        public FormPageDefaultsData FormPageDefaultsData { get; set; }

        public FillFormData LandingInstanceForm { get; set; }

        public string FillFormLabel { get; set; }
    }
}
