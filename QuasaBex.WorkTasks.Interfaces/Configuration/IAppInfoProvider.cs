namespace QuasaBex.WorkTasks.Interfaces.Configuration
{
    /// <summary>
    /// Interface to abstract application information from platfrom specific implementation.
    /// </summary>
    public interface IAppInfoProvider
    {
        #region Properties

        /// <summary>
        /// Version string of the running application.
        /// </summary>
        string AppVersion { get; }

        #endregion
    }
}
