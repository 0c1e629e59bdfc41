/*
 * Holds one geographic point as latitude and longitude, plus its address split into separate text
 * parts such as country code and name, postal code, locality and admin areas.
 */
namespace GalreVo.Models
{

    public class LocationAddressModel
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public string CountryCode { get; set; }

        public string CountryName { get; set; }

        public string FeatureName { get; set; }

        public string PostalCode { get; set; }

        public string SubLocality { get; set; }

        public string Thoroughfare { get; set; }

        public string SubThoroughfare { get; set; }

        public string Locality { get; set; }

        public string AdminArea { get; set; }

        public string SubAdminArea { get; set; }
    }
}
