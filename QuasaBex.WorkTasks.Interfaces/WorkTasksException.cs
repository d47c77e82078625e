/*
 * An exception that carries a numeric ErrorCode and, for HTTP failures, the response. Each
 * constructor chains down to the (int, string) one, which sets the message and the code. The enum
 * overloads cast their value to int, and ExceptionType values go through ToErrorCode first. A
 * missing message becomes "Error " followed by the code.
 */
using System;
using System.Net.Http;
using QuasaBex.WorkTasks.Interfaces.ErrorConstants;

namespace QuasaBex.WorkTasks.Interfaces
{
    /// <summary>
    /// An error of the application, told by its code; the views show the Error_&lt;code&gt; text.
    /// </summary>
    public class WorkTasksException : Exception
    {
        /// <summary>
        /// Identity and process server failures, each shown under an error code.
        /// </summary>
        public enum ExceptionType
        {
            EmptyResponseFromIdentityServer,
            RefreshTokenFailed,
            InvalidProcessClientConfigurationData,
            ServerDisconnectedFromProcess
        }

        public WorkTasksException()
            : this(ServiceProviderErrorConstants.UnknownError)
        {
        }

        /// <summary>
        /// The (string) cast picks the (int, string) overload; a bare null would also match the
        /// HttpResponseMessage overload and would not compile.
        /// </summary>
        public WorkTasksException(int errorCode)
            : this(errorCode, (string)null)
        {
        }

        /// <summary>
        /// With no message the text is built from the code, so code 42 gives "Error 42".
        /// </summary>
        public WorkTasksException(int errorCode, string message)
            : base(message ?? "Error " + errorCode)
        {
            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// A null response leaves the message null, so the text falls back to "Error &lt;code&gt;".
        /// Otherwise code 42 with a 404 reply gives "Error 42: HTTP 404".
        /// </summary>
        public WorkTasksException(int errorCode, HttpResponseMessage response)
            : this(errorCode, response == null ? null : "Error " + errorCode + ": HTTP " + (int)response.StatusCode)
        {
            this.Response = response;
        }

        /// <summary>
        /// The cast yields the constant the member was declared with; for example,
        /// ErrorCode.NotConnected carries the number of NoInternetConnectivity.
        /// </summary>
        public WorkTasksException(ErrorCode code)
            : this((int)code)
        {
        }

        public WorkTasksException(ErrorCodeEnum code)
            : this((int)code)
        {
        }

        public WorkTasksException(ErrorCodeEnum code, HttpResponseMessage response)
            : this((int)code, response)
        {
        }

        public WorkTasksException(ErrorCodeEnum code, string message)
            : this((int)code, message)
        {
        }

        public WorkTasksException(WorkTasksErrorCode code, HttpResponseMessage response)
            : this((int)code, response)
        {
        }

        public WorkTasksException(WorkTasksErrorCode code, string message)
            : this((int)code, message)
        {
        }

        public WorkTasksException(ExceptionType type)
            : this(ToErrorCode(type))
        {
        }

        public WorkTasksException(ExceptionType type, HttpResponseMessage response)
            : this(ToErrorCode(type), response)
        {
        }

        public WorkTasksException(ExceptionType type, string message)
            : this(ToErrorCode(type), message)
        {
        }

        /// <summary>
        /// Gets the error code.
        /// </summary>
        public int ErrorCode { get; private set; }

        /// <summary>
        /// Gets the server response that failed, if any.
        /// </summary>
        public HttpResponseMessage Response { get; private set; }

        private static int ToErrorCode(ExceptionType type)
        {
            // Only two types have their own code. EmptyResponseFromIdentityServer,
            // ServerDisconnectedFromProcess and any member added later fall to the default and
            // report ServerConnectionFailed.
            switch (type)
            {
                case ExceptionType.RefreshTokenFailed:
                    return ServiceProviderErrorConstants.TokenExpired;
                case ExceptionType.InvalidProcessClientConfigurationData:
                    return ServiceProviderErrorConstants.UnknownError;
                default:
                    return ServiceProviderErrorConstants.ServerConnectionFailed;
            }
        }
    }
}
