/*
 * Holds live readings from a BT device, such as flow rate and volume totals with their units and
 * the two channel output values, as text properties that notify bound views through
 * RaiseAndSetIfChanged. It also carries the device kind and power-source flags. All readings are
 * plain strings, so any formatting or unit handling happens wherever they are assigned.
 */
using GalreVo.Constants;
using GalreVo.ViewModels;

namespace GalreVo.Models
{
    public class DeviceDataModel:BaseViewModel
    {
        bool isRT50Device;
        string powerSource;
        bool isPowerSourceDC;
        bool isPowerSourceLoop;
        string flowRateUnit;
        string volumeTotalUnit;
        string volumeGrandTotalUnit;
        #region BT Parameter Values
        string flowTimeBaseValue;
        string flowVolumeBaseValue;
        string totalVolumeBaseValue;
        string flowRate;
        string volumeTotal;
        string volumeGrandTotal;
        string outputValueChannelA;
        string outputValueChannelB;
        string outputValueChannelAUnit;
        string outputValueChannelBUnit;

        /// <summary>
        /// Only code in the same assembly can set this. It is a plain auto-property, so changes
        /// raise no notification.
        /// </summary>
        public bool IsDataPolling { get; internal set; }

        public string FlowTimeBaseValue
        {
            get => flowTimeBaseValue;
            set => RaiseAndSetIfChanged(ref flowTimeBaseValue, value);
        }

        public string FlowVolumeBaseValue
        {
            get => flowVolumeBaseValue;
            set => RaiseAndSetIfChanged(ref flowVolumeBaseValue, value);
        }

        public string TotalVolumeBaseValue
        {
            get => totalVolumeBaseValue;
            set => RaiseAndSetIfChanged(ref totalVolumeBaseValue, value);
        }

        public string FlowRate
        {
            get => flowRate;
            set => RaiseAndSetIfChanged(ref flowRate, value);
        }

        public string VolumeTotal
        {
            get => volumeTotal;
            set => RaiseAndSetIfChanged(ref volumeTotal, value);
        }

        public string VolumeGrandTotal
        {
            get => volumeGrandTotal;
            set => RaiseAndSetIfChanged(ref volumeGrandTotal, value);
        }

        public string OutputValueChannelA
        {
            get => outputValueChannelA;
            set => RaiseAndSetIfChanged(ref outputValueChannelA, value);
        }

        public string OutputValueChannelB
        {
            get => outputValueChannelB;
            set => RaiseAndSetIfChanged(ref outputValueChannelB, value);
        }
        #endregion

        /// <summary>
        /// Auto-property without change notification, so bound views do not update when it is
        /// reassigned.
        /// </summary>
        public string MACAddress { get; set; }

        public bool IsRT50Device
        {
            get => isRT50Device;
            set => RaiseAndSetIfChanged(ref isRT50Device, value);
        }

        public string PowerSource
        {
            get => powerSource;
            set => RaiseAndSetIfChanged(ref powerSource, value);
        }

        public bool IsPowerSourceDC
        {
            get => isPowerSourceDC;
            set => RaiseAndSetIfChanged(ref isPowerSourceDC, value);
        }

        public bool IsPowerSourceLoop
        {
            get => isPowerSourceLoop;
            set => RaiseAndSetIfChanged(ref isPowerSourceLoop, value);
        }

        #region Additional UI Dependency
        public string FlowRateUnit
        { 
            get => flowRateUnit;
            set => RaiseAndSetIfChanged(ref flowRateUnit, value);
        }

        public string VolumeTotalUnit
        {
            get => volumeTotalUnit;
            set => RaiseAndSetIfChanged(ref volumeTotalUnit, value);
        }

        public string VolumeGrandTotalUnit
        {
            get => volumeGrandTotalUnit;
            set => RaiseAndSetIfChanged(ref volumeGrandTotalUnit, value);
        }

        public string OutputValueChannelAUnit
        {
            // Each read overwrites the field with "V", so this always returns "V" whatever the
            // private setter stored.
            get => outputValueChannelAUnit = "V";
            private set => RaiseAndSetIfChanged(ref outputValueChannelAUnit, value);
        }

        public string OutputValueChannelBUnit
        {
            // Likewise each read overwrites the field, so this always returns "mA" and a value
            // from the private setter never survives a read.
            get=> outputValueChannelBUnit = "mA";
            private set => RaiseAndSetIfChanged(ref outputValueChannelBUnit, value);
        }


        #endregion
    }
}
