/*
 * Declares a disposable source that asynchronously returns a GeolocationData per call.
 */
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using System;
using System.Threading.Tasks;

namespace QuasaBex.WorkTasks.Interfaces.Forms
{
    public interface IGeolocation : IDisposable
    {
        Task<GeolocationData> GetLocationAsync();
    }
}
