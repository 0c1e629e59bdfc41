/*
 * Carries one position reading: the time it was taken, its latitude, longitude and altitude with
 * their accuracies, its heading and speed, and whether a mock provider supplied it. The class is
 * internal, so only this assembly can use it.
 */
using System;
namespace GalreVo.Models
{
    internal class LocationPositionModel
    {
        public DateTimeOffset Timestamp
        {
            get;
            set;
        }
        public double Latitude
        {
            get;
            set;
        }
        public double Longitude
        {
            get;
            set;
        }
        public double Altitude
        {
            get;
            set;
        }
        public double Accuracy
        {
            get;
            set;
        }
        public double AltitudeAccuracy
        {
            get;
            set;
        }
        public double Heading
        {
            get;
            set;
        }
        public double Speed
        {
            get;
            set;
        }
        public bool IsFromMockProvider
        {
            get;
            set;
        }
    }
}
