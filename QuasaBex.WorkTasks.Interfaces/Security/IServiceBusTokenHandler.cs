/*
 * Declares one asynchronous call that asks a service URL for a new TokenData using
 * ServiceBusTokenRequestData and can be cancelled.
 */
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using System.Threading;
using System.Threading.Tasks;

namespace QuasaBex.WorkTasks.Interfaces.Security
{
    public interface IServiceBusTokenHandler
    {
        Task<TokenData> RenewToken(string serviceUrl, ServiceBusTokenRequestData serviceBusTokenRequestData, CancellationToken cancellationToken);
    }
}
