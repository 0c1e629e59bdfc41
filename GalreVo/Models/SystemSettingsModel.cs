/*
 * A bindable model of device system settings that records which fields the user has edited. Each
 * tracked string setter first clears its own Is...Changed flag. It then sets that flag and the
 * shared IsChanged flag only when the old value was non-null and differs from the new one, so the
 * first assignment after construction never counts as an edit. Each Selected... property maps
 * between a numeric code stored as a string and a key/description pair from ConfigurationManager's
 * enum lists. Choosing a max flow time or volume unit also rebuilds MaxFlowRateLabelText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalreVo.Constants;
using GalreVo.Helper;
using GalreVo.Manager;
using GalreVo.ViewModels;
using ReactiveUI;

namespace GalreVo.Models
{
    public class SystemSettingsModel : BaseViewModel, ICloneable
    {
        private string powerSource;
        private bool isRT50Device;
        private bool isChanged;
        private string kFactor;
        private string maxFlowRate;
        private string digitalFilterSensitivity;
        /// <summary>
        /// The selected... backing fields are only written. Each Selected getter recomputes its
        /// pair from the matching string value instead of reading them.
        /// </summary>
        private KeyValuePair<int, string> selectedDigitalFilterSensitivity;
        private string flowTimeBaseValue;
        private bool isMaxFlowRateSupported = true;
        private KeyValuePair<int, string> selectedFlowTimeBase;
        private string maxFlowTimeBaseValue;
        private KeyValuePair<int, string> selectedMaxFlowTimeBase;
        private string flowVolumeBaseValue;
        private KeyValuePair<int, string> selectedFlowVolumeBase;
        private string maxFlowVolumeBaseValue;
        private KeyValuePair<int, string> selectedMaxFlowVolumeBase;
        /// <summary>
        /// This default label stays until a max flow unit is chosen. For example, it then becomes
        /// "Max Flow Rate (gal/min)".
        /// </summary>
        private string maxFlowRateLabelText = "Max Flow Rate";
        private string totalVolumeBaseValue;
        private KeyValuePair<int, string> selectedTotalVolumeBase;
        private string bluetoothName;
        private DateTime selectedCalibrationDate;
        private bool isKFactorChanged;
        private bool isMaxFlowRateChanged;
        private bool isFilterSensitivityChanged;
        private bool isFlowTimeBaseValueChanged;
        private bool isFlowVolumeBaseValueChanged;
        private bool isMaxFlowTimeBaseValueChanged;
        private bool isMaxFlowVolumeBaseValueChanged;
        private bool isTotalVolumeBaseValueChanged;
        private bool isBluetoothNameChanged;

        public object Clone()
        {
            return null;
        }

        public bool IsMaxFlowRateSupported
        {
            get => isMaxFlowRateSupported;
            set 
            {
                this.RaiseAndSetIfChanged(ref isMaxFlowRateSupported, value);
            }
        }
        
        public string MaxFlowRateLabelText
        {
            get => maxFlowRateLabelText;
            set 
            {
                this.RaiseAndSetIfChanged(ref maxFlowRateLabelText, value);   
            }
        }
        
        public string PowerSource
        {
            get => powerSource;
            set 
            {
                this.RaiseAndSetIfChanged(ref powerSource, value);
            }
        }

        public bool IsRT50Device
        {
            get => isRT50Device;
            set 
            {
                this.RaiseAndSetIfChanged(ref isRT50Device, value);
            }
        }

        /// <summary>
        /// Any tracked setter can set IsChanged to true, and nothing in this class resets it to
        /// false.
        /// </summary>
        public bool IsChanged 
        {
            get => isChanged;
            set 
            {
                this.RaiseAndSetIfChanged(ref isChanged, value);
            }
        }

        public string KFactor
        {
            get => kFactor;
            set
            {
                // The flag is reset first so it reflects only the latest assignment. For example,
                // null to "12" leaves both flags false, and "12" to "15" sets both true. A later
                // "15" to "15" clears IsKFactorChanged, but IsChanged stays true.
                IsKFactorChanged = false;
                if (kFactor != null && kFactor != value)
                {
                    IsChanged = true;
                    IsKFactorChanged = true;
                }
                this.RaiseAndSetIfChanged(ref kFactor, value);
            }
        }

        public string MaxFlowRate
        {
            get => maxFlowRate;
            set
            {
                // Uses the same change rule as KFactor.
                IsMaxFlowRateChanged = false;
                if (maxFlowRate != null && maxFlowRate != value)
                {
                    IsChanged = true;
                    IsMaxFlowRateChanged = true;
                }
                this.RaiseAndSetIfChanged(ref maxFlowRate, value);
            }
        }

        public string DigitalFilterSensitivity
        {
            get => digitalFilterSensitivity;
            set
            {
                // Uses the same change rule as KFactor.
                IsFilterSensitivityChanged = false;
                if (digitalFilterSensitivity != null && digitalFilterSensitivity != value)
                {
                    IsChanged = true;
                    IsFilterSensitivityChanged = true;
                }
                this.RaiseAndSetIfChanged(ref digitalFilterSensitivity, value);
            }
        }

        /// <summary>
        /// A new list is built on every access. The Selected getters cast it back to
        /// List&lt;KeyValuePair&lt;int, string&gt;&gt;, which is the type ToList produces from the
        /// dictionary.
        /// </summary>
        public object DigitalFilterSensitivityList => ConfigurationManager.GetFilterSensitivityType().ToList();

        public KeyValuePair<int,string> SelectedDigitalFilterSensitivity 
        {
            get
            {
                // Convert.ToInt32 turns a null string into 0, so an unset value looks up key 0. A
                // non-numeric string throws FormatException.
                var sensitivity = Convert.ToInt32(DigitalFilterSensitivity);
                return GetEnumValue(sensitivity, (List<KeyValuePair<int, string>>)DigitalFilterSensitivityList);
            }
            set
            {
                // Writing through the string property makes picker choices go through the
                // change-tracking rule.
                DigitalFilterSensitivity = value.Key.ToString();
                this.RaiseAndSetIfChanged(ref selectedDigitalFilterSensitivity, value);
            }
        }
        
        /// <summary>
        /// This one list serves both the flow and the max flow time pickers.
        /// </summary>
        public object TimeBaseType => ConfigurationManager.GetTimeBaseType().ToList();

        public string FlowTimeBaseValue
        {
            get => flowTimeBaseValue;
            set
            {
                // Uses the same change rule as KFactor.
                IsFlowTimeBaseValueChanged = false;
                if (flowTimeBaseValue != null && flowTimeBaseValue != value)
                {
                    IsChanged = true;
                    IsFlowTimeBaseValueChanged = true;
                }

                this.RaiseAndSetIfChanged(ref flowTimeBaseValue, value);

            }
        }
        public KeyValuePair<int, string> SelectedFlowTimeBase 
        {
            get
            {
                // Like the other Selected getters, a null value maps to code 0 here.
                var time = Convert.ToInt32(FlowTimeBaseValue);
                return GetEnumValue(time, (List<KeyValuePair<int, string>>)TimeBaseType);
            }
            set
            {
                FlowTimeBaseValue = value.Key.ToString();
                this.RaiseAndSetIfChanged(ref selectedFlowTimeBase, value);
            }
        }

        public string MaxFlowTimeBaseValue 
        {
            get => maxFlowTimeBaseValue;
            set
            {
                // Uses the same change rule as KFactor.
                IsMaxFlowTimeBaseValueChanged = false;
                if (maxFlowTimeBaseValue != null && maxFlowTimeBaseValue != value)
                {
                    IsChanged = true;
                    IsMaxFlowTimeBaseValueChanged = true;
                }

                this.RaiseAndSetIfChanged(ref maxFlowTimeBaseValue, value);

            }
        }
        public KeyValuePair<int, string> SelectedMaxFlowTimeBase 
        {
            get
            {
                var time = Convert.ToInt32(MaxFlowTimeBaseValue);
                return GetEnumValue(time, (List<KeyValuePair<int, string>>)TimeBaseType);
            }
            set
            {
                MaxFlowTimeBaseValue = value.Key.ToString();
                // The label is rebuilt after MaxFlowTimeBaseValue is assigned, so it uses the new
                // time code. For example, volume "2" and time key 1 give "Max Flow Rate
                // (gal/min)". An unset volume gives "Max Flow Rate (/min)".
                MaxFlowRateLabelText = $"Max Flow Rate ({DataConversionHelper.GetVolumeBaseUnit(MaxFlowVolumeBaseValue)}/{DataConversionHelper.GetTimeBaseUnit(MaxFlowTimeBaseValue)})";
                this.RaiseAndSetIfChanged(ref selectedMaxFlowTimeBase, value);
            }
        }

        /// <summary>
        /// This list serves the flow, max flow and total volume pickers.
        /// </summary>
        public object VolumeBaseUnitType => ConfigurationManager.GetUnits().ToList();
        public string FlowVolumeBaseValue 
        { 
            get => flowVolumeBaseValue;
            set
            {
                // Uses the same change rule as KFactor.
                IsFlowVolumeBaseValueChanged = false;
                if (flowVolumeBaseValue != null && flowVolumeBaseValue != value)
                {
                    IsChanged = true;
                    IsFlowVolumeBaseValueChanged = true;
                }

                this.RaiseAndSetIfChanged(ref flowVolumeBaseValue, value);

            }
        }
        public KeyValuePair<int, string> SelectedFlowVolumeBase 
        {
            get
            {
                var volume = Convert.ToInt32(FlowVolumeBaseValue);
                return GetEnumValue(volume, (List<KeyValuePair<int, string>>)VolumeBaseUnitType);
            }
            set
            {
                FlowVolumeBaseValue = value.Key.ToString();
                this.RaiseAndSetIfChanged(ref selectedFlowVolumeBase, value);
            }
        }

        public string MaxFlowVolumeBaseValue 
        { 
            get => maxFlowVolumeBaseValue;
            set
            {
                // Uses the same change rule as KFactor.
                IsMaxFlowVolumeBaseValueChanged = false;
                if (maxFlowVolumeBaseValue != null && maxFlowVolumeBaseValue != value)
                {
                    IsChanged = true;
                    IsMaxFlowVolumeBaseValueChanged = true;
                }

                this.RaiseAndSetIfChanged(ref maxFlowVolumeBaseValue, value);
            }
        }
        public KeyValuePair<int, string> SelectedMaxFlowVolumeBase 
        {
            get
            {
                var volume = Convert.ToInt32(MaxFlowVolumeBaseValue);
                return GetEnumValue(volume, (List<KeyValuePair<int, string>>)VolumeBaseUnitType);
            }
            set
            {
                MaxFlowVolumeBaseValue = value.Key.ToString();
                // Mirrors the time selection. The volume code is written first, so the label picks
                // up the new unit together with the current time unit.
                MaxFlowRateLabelText = $"Max Flow Rate ({DataConversionHelper.GetVolumeBaseUnit(MaxFlowVolumeBaseValue)}/{DataConversionHelper.GetTimeBaseUnit(MaxFlowTimeBaseValue)})";
                this.RaiseAndSetIfChanged(ref selectedMaxFlowVolumeBase, value);
            }
        }

        public string TotalVolumeBaseValue 
        { 
            get => totalVolumeBaseValue;
            set
            {
                // The flag for total volume is the property named IsVolumeBaseTotalValueChanged,
                // which follows the same rule as KFactor.
                IsVolumeBaseTotalValueChanged = false;
                if (totalVolumeBaseValue != null && totalVolumeBaseValue != value)
                {
                    IsChanged = true;
                    IsVolumeBaseTotalValueChanged = true;
                }

                this.RaiseAndSetIfChanged(ref totalVolumeBaseValue, value);
            }
        }
        public KeyValuePair<int, string> SelectedTotalVolumeBase 
        {
            get
            {
                var volume = Convert.ToInt32(TotalVolumeBaseValue);
                return GetEnumValue(volume, (List<KeyValuePair<int, string>>)VolumeBaseUnitType);
            }
            set
            {
                TotalVolumeBaseValue = value.Key.ToString();
                this.RaiseAndSetIfChanged(ref selectedTotalVolumeBase, value);
            }
        }
        
        /// <summary>
        /// This lookup is used for every code, not only volume, and returns the first pair whose
        /// key matches. When no key matches, FirstOrDefault gives the default pair with key 0 and a
        /// null description.
        /// </summary>
        private KeyValuePair<int,string> GetEnumValue(int volumeBaseValue, List<KeyValuePair<int,string>> collection)
        {    
            return collection.Where(volB => volB.Key == volumeBaseValue).FirstOrDefault();   
        }

        public string BluetoothName
        {
            get => bluetoothName;
            set
            {
                // Uses the same change rule as KFactor.
                IsBluetoothNameChanged = false;
                if (bluetoothName != null && bluetoothName != value)
                {
                    IsChanged = true;
                    IsBluetoothNameChanged = true;
                }

                this.RaiseAndSetIfChanged(ref bluetoothName, value);
            }
        }

        public DateTime SelectedCalibrationDate
        {
            get => selectedCalibrationDate;
            // Unlike the other editable values, the calibration date raises a notification but
            // does not touch any change flag.
            set
            {
                this.RaiseAndSetIfChanged(ref selectedCalibrationDate, value);
            }
        }

        /// <summary>
        /// Each change flag notifies on its own, separately from IsChanged, and holds the result of
        /// its value's latest assignment only.
        /// </summary>
        public bool IsKFactorChanged
        {
            get => isKFactorChanged;
            set
            {
                this.RaiseAndSetIfChanged(ref isKFactorChanged, value);
            }
        }

        public bool IsMaxFlowRateChanged
        {
            get => isMaxFlowRateChanged;
            set
            {
                this.RaiseAndSetIfChanged(ref isMaxFlowRateChanged, value);
            }
        }

        public bool IsFilterSensitivityChanged
        {
            get => isFilterSensitivityChanged;
            set
            {
                this.RaiseAndSetIfChanged(ref isFilterSensitivityChanged, value);
            }
        }

        public bool IsFlowTimeBaseValueChanged
        {
            get => isFlowTimeBaseValueChanged;
            set
            {
                this.RaiseAndSetIfChanged(ref isFlowTimeBaseValueChanged, value);
            }
        }

        public bool IsFlowVolumeBaseValueChanged
        {
            get => isFlowVolumeBaseValueChanged;
            set
            {
                this.RaiseAndSetIfChanged(ref isFlowVolumeBaseValueChanged, value);
            }
        }

        public bool IsMaxFlowTimeBaseValueChanged
        {
            get => isMaxFlowTimeBaseValueChanged;
            set
            {
                this.RaiseAndSetIfChanged(ref isMaxFlowTimeBaseValueChanged, value);
            }
        }

        public bool IsMaxFlowVolumeBaseValueChanged
        {
            get => isMaxFlowVolumeBaseValueChanged;
            set
            {
                this.RaiseAndSetIfChanged(ref isMaxFlowVolumeBaseValueChanged, value);
            }
        }

        public bool IsVolumeBaseTotalValueChanged
        {
            get => isTotalVolumeBaseValueChanged;
            set
            {
                this.RaiseAndSetIfChanged(ref isTotalVolumeBaseValueChanged, value);
            }
        }

        public bool IsBluetoothNameChanged
        {
            get => isBluetoothNameChanged;
            set
            {
                this.RaiseAndSetIfChanged(ref isBluetoothNameChanged, value);
            }
        }

        //SERVICE FIELDS
        public string KFactorActualValue { get; set; }
        /// <summary>
        /// These service values are plain auto-properties: they raise no notifications and take no
        /// part in change tracking.
        /// </summary>
        public string MaxFlowRateActualValue { get; set; }
        public string BlueToothNameActualValue { get; set; }
    }
}
