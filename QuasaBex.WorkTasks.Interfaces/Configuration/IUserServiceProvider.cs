/*
 * Declares user account calls: authenticating with RegistrationData to get a
 * RegistrationResultData, then logging off, clearing settings and changing the notification sound.
 * Each of the last three returns a bool and takes the configuration and a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QuasaBex.WorkTasks.Interfaces.DataObjects;

namespace QuasaBex.WorkTasks.Interfaces.Configuration
{
    public interface IUserServiceProvider : IDisposable
    {
        Task<RegistrationResultData> AuthenticateUser(
            ConfigurationData configuration,
            RegistrationData registrationData,
            CancellationToken cancellationToken);

        Task<bool> LogOffUser(ConfigurationData configuration, CancellationToken cancellationToken);

        Task<bool> ClearSettings(ConfigurationData configuration, CancellationToken cancellationToken);

        /// <summary>
        /// The sound is passed by name as a string.
        /// </summary>
        Task<bool> UpdateNotificationSound(
            ConfigurationData configuration,
            string soundName,
            CancellationToken cancellationToken);
    }
}
