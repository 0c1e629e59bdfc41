/*
 * Gets the device position through the Geolocator plugin and reverse-geocodes it to a country
 * code. StartLocationUpdates checks availability, then gets a position from GetCurrentPosition:
 * the last known location first, otherwise a fresh fix. It copies the first address's CountryCode
 * into a new LocationAddressModel. The static locator field is shared by the constructor and
 * StartLocationUpdates. Any failure leaves the model with its defaults.
 */
using GalreVo.Models;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace GalreVo.Helper
{
    public class Geolocator
    {
        private static IGeolocator locator;

        /// <summary>
        /// The instance constructor writes the static locator and sets an accuracy of 50.
        /// GetCurrentPosition later sets 100 on whatever locator it receives.
        /// </summary>
        public Geolocator()
        {
            locator = CrossGeolocator.Current;
            locator.DesiredAccuracy = 50;
        }

        public static bool IsLocationAvailable()
        {
            if (!CrossGeolocator.IsSupported)
                return false;

            return CrossGeolocator.Current.IsGeolocationAvailable;
        }
        
        public static async Task<LocationAddressModel> StartLocationUpdates()
        {
            LocationAddressModel locationAddress = new LocationAddressModel();
            try
            {
                if (IsLocationAvailable())
                {
                    locator = CrossGeolocator.Current;

                    // If the last location isn't available, try getting the current one
                    var currentPosition = await GetCurrentPosition(locator);

                    //// Reverse geocode the current position, to get the address
                    var address = (await locator.GetAddressesForPositionAsync(currentPosition)).FirstOrDefault();
                    // If no address is found, address is null and this line throws. The catch
                    // below swallows it, so the returned model has no country code.
                    locationAddress.CountryCode = address.CountryCode;
                }
            }
            catch (Exception)
            {
                // GPS Service not available
            }
            
            return locationAddress;
        }

        // this is just a helper method that wraps getting the last known 
        // position and a current one, if required
        public static async Task<Position> GetCurrentPosition(IGeolocator locator)
        {
            Position position = null;
            try
            {
                locator.DesiredAccuracy = 100;

                // The cached last-known location is returned at once when present, and no fresh
                // fix is requested.
                position = await locator.GetLastKnownLocationAsync();
                if (position != null)
                {
                    return position;
                }

                // A fresh fix is attempted only when the service is both available and enabled.
                // Otherwise null is returned.
                if (!locator.IsGeolocationAvailable || !locator.IsGeolocationEnabled)
                {
                    return null;
                }

                // Waits up to 20 seconds with no cancellation token. A timeout or any other
                // exception is swallowed, and null is returned.
                position = await locator.GetPositionAsync(TimeSpan.FromSeconds(20), null, true);
            }
            catch (Exception)
            {
            }

            if (position == null)
                return null;

            return position;
        }
    }
}
