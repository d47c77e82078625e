using QuasaBex.WorkTasks.Interfaces.ErrorConstants;

namespace QuasaBex.WorkTasks.Interfaces
{
    /// <summary>
    /// Error codes of the service providers, geolocation and database; the numbers are those of
    /// the error constants and the Error_&lt;code&gt; texts.
    /// </summary>
    public enum ErrorCode
    {
        NotConnected = ServiceProviderErrorConstants.NoInternetConnectivity,
        UnknownErrorOccured = ServiceProviderErrorConstants.UnknownError,
        Ok = ServiceProviderErrorConstants.RequestSuccess,
        MobileClientDisabled = ServiceProviderErrorConstants.UnableToAcquireLicense,
        UnableToRemoveFile = SQLiteErrorConstants.CleanDatabaseFailed,
        NoDataToSync = ServiceProviderErrorConstants.LookupNotModified,
        FMWORK_GeolocationNoPermission = FormsErrorConstants.GeolocationAccessDenied,
        FMWORK_GeolocationOtherError = FormsErrorConstants.GeolocationErrorUnknown,
        FMWORK_GeolocationPositionUnavailable = FormsErrorConstants.GeolocationUnavailable,
        UserCanceledActivity = FormsErrorConstants.GeolocationTimeout
    }

    /// <summary>
    /// Error codes of the work item service.
    /// </summary>
    public enum ErrorCodeEnum
    {
        InvalidParameter = ServiceProviderErrorConstants.UnknownError,
        OK = ServiceProviderErrorConstants.RequestSuccess,
        CommunicationError = ServiceProviderErrorConstants.ServerConnectionFailed,
        AccessDenied = ServiceProviderErrorConstants.UnableToAcquireLicense
    }

    /// <summary>
    /// Error codes of the service bus token service.
    /// </summary>
    public enum WorkTasksErrorCode
    {
        SystemUnavailable = ServiceProviderErrorConstants.ServiceNotAvailable
    }

    /// <summary>
    /// Status codes of the user service.
    /// </summary>
    public static class Constants
    {
        public const int NET_06000118_ACTIONCOMPLETED = ServiceProviderErrorConstants.RequestSuccess;
        public const int NET_06000130_COMMUNICATIONERROR = ServiceProviderErrorConstants.ServerConnectionFailed;
        public const int NET_06000135_UNAUTHORIZEDAPPLICATION = ServiceProviderErrorConstants.UnableToAcquireLicense;
    }
}
