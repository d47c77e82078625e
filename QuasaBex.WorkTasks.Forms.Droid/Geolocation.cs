using System;
using System.Threading.Tasks;
using System.Globalization;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.Forms;

namespace QuasaBex.WorkTasks.Forms.Droid
{
    /// <summary>
    /// Wraps the shared plugin geolocator and maps every failure to a WorkTasksException, so
    /// callers only need to handle the app's own error codes.
    /// </summary>
    public sealed class Geolocation : IGeolocation, IDisposable
    {
        public async Task<GeolocationData> GetLocationAsync()
        {
            IGeolocator locator = CrossGeolocator.Current;
            // The locator is a shared instance, so this accuracy setting also applies to any other
            // user of CrossGeolocator.Current.
            locator.DesiredAccuracy = 50;// Use 50 to save user's battery power. This is approximately the precision of 'Network' location.

            try
            {
                Position position = await locator.GetPositionAsync(TimeSpan.FromSeconds(20)); // Use 20s timeout. Most of the time location determination is instantaneous if GPS is turned on. This guards against occasional system faults. 
                
                return new GeolocationData
                {
                    Latitude = position.Latitude.ToString(CultureInfo.InvariantCulture),
                    Longitude = position.Longitude.ToString(CultureInfo.InvariantCulture)
                };
            }
            catch (TaskCanceledException)
            {
                throw new WorkTasksException(ErrorCode.UserCanceledActivity);
            }
            catch (GeolocationException ex)
            {
                if (ex.Error == GeolocationError.Unauthorized)// User has not given permission for the app to use location services.
                    throw new WorkTasksException(ErrorCode.FMWORK_GeolocationNoPermission);

                if (ex.Error == GeolocationError.PositionUnavailable)// Not in a position, or GPS is off, or not enough satellites.
                    throw new WorkTasksException(ErrorCode.FMWORK_GeolocationPositionUnavailable);

                throw new WorkTasksException(ErrorCode.FMWORK_GeolocationOtherError);
            }
            catch (Exception)
            {
                throw new WorkTasksException(ErrorCode.FMWORK_GeolocationOtherError);
            }
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
}
