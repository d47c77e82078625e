namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    /// <summary>
    ///     Field information of a work item used by the system.
    /// </summary>
    public class WorkItemFieldData
    {
        #region Properties

        /// <summary>
        ///     Field name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        ///     Field display name. 
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        ///     Field value.
        /// </summary>
        public string Value { get; set; }
        #endregion
    }
}
