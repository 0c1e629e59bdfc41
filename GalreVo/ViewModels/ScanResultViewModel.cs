using System;
using Plugin.BluetoothLE;
using ReactiveUI;

namespace GalreVo.ViewModels
{
    /// <summary>
    /// A device found by the scan, and once connected, its characteristics and what was read of it.
    /// </summary>
    public class ScanResultViewModel : BaseViewModel
    {
        private string name;
        private bool isConnected;

        public IDevice Device { get; private set; }

        public Guid Uuid { get; private set; }

        public string Name
        {
            get => name;
            set => this.RaiseAndSetIfChanged(ref name, value);
        }

        public string LocalName { get; private set; }

        public string MacAddress { get; private set; }

        public string DeviceType { get; set; }

        public string PowerSource { get; set; }

        public bool IsConnected
        {
            get => isConnected;
            set
            {
                this.RaiseAndSetIfChanged(ref isConnected, value);
                // BTEnabledImage is computed from IsConnected and has no setter of its own, so it
                // must be raised here or bound images keep the old icon.
                this.RaisePropertyChanged(nameof(BTEnabledImage));
            }
        }

        public string BTEnabledImage => IsConnected ? "bluetoothEnabled.png" : "bluetoothDisabled.png";

        public IDisposable StatusSubscription { get; set; }

        public IGattCharacteristic CharacteristicTX { get; set; }

        public IGattCharacteristic CharacteristicRX { get; set; }

        /// <summary>
        /// Takes the device of a scan result; false when the result is of another device.
        /// </summary>
        public bool TrySet(IScanResult result)
        {
            // Only the first result is taken unconditionally. After that, results with a different
            // Uuid are refused, so one instance keeps following a single device across repeated
            // scan results.
            if (Device != null && Uuid != result.Device.Uuid)
            {
                return false;
            }

            Device = result.Device;
            Uuid = result.Device.Uuid;
            Name = result.Device.Name;
            // Falls back to the device name when the advertisement carries no local name.
            LocalName = result.AdvertisementData.LocalName ?? result.Device.Name;
            MacAddress = result.Device.NativeDevice?.ToString();
            return true;
        }
    }
}
