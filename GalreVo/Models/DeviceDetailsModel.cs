using GalreVo.ViewModels;
using System;

namespace GalreVo.Models
{
    /// <summary>
    /// Model class for device configuration
    /// </summary>
    public class DeviceDetailsModel:BaseViewModel
    {
        /// <summary>
        /// All four values are stored as the strings given, with no parsing or validation; null is
        /// kept as is.
        /// </summary>
        string deviceName;
        string serialNumber;
        string deviceType;
        string firmwareVersion;

        /// <summary>
        /// Serial number of the device
        /// </summary>
        public string SerialNumber
        {
            get => serialNumber;
            set => RaiseAndSetIfChanged(ref serialNumber, value);
        }

        /// <summary>
        /// Type of the device
        /// </summary>
        public string DeviceType
        {
            get => deviceType;
            set => RaiseAndSetIfChanged(ref deviceType, value);
        }

        /// <summary>
        /// Name of the device
        /// </summary>
        public string DeviceName 
        {
            get => deviceName;
            set => RaiseAndSetIfChanged(ref deviceName, value);
        }

        /// <summary>
        /// Firmware version installed on the device
        /// </summary>
        public string FirmwareVersion
        {
            get => firmwareVersion;
            set => RaiseAndSetIfChanged(ref firmwareVersion, value);
        }
    }
}
