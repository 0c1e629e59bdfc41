/*
 * Holds the editable state of a device calibration screen as bindable properties that notify the
 * view through RaiseAndSetIfChanged from BaseViewModel. Setting the low or the high calibration
 * value flags that side as edited. IsChanged turns true only once both sides have been edited. The
 * channel output-type pickers get their choice lists from ConfigurationManager, filtered by device
 * kind and power source. The chosen entry is stored as a numeric key string in ChannelAOutputType
 * or ChannelBOutputType and looked up again on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalreVo.Constants;
using GalreVo.Manager;
using GalreVo.ViewModels;

namespace GalreVo.Models
{
    public class CalibrationModel : BaseViewModel
    {
        #region Fields

        bool isRT50Device;
        string powerSource;
        bool isPowerSourceDC;
        bool isVisible;
        /// <summary>
        /// Starts true, so the observed reading begins locked.
        /// </summary>
        bool isObservedReadingLocked = true;
        bool isObservedReadingChanged;
        bool isLowCalibrationChanged;
        bool isHighCalibrationChanged;
        bool isOutputTypeChanged;
        bool isChanged;
        string calibrationObservedReading;
        string lowCalibrationValue;
        string highCalibrationValue;
        string channelAOutputType;
        string channelBOutputType;
        /// <summary>
        /// Shows "N/A" until a value is assigned.
        /// </summary>
        string calibrationValue = "N/A";
        string calibrationChannelAHigh;
        string calibrationChannelBHigh;
        string calibrationChannelALow;
        string calibrationChannelBLow;
        string calibrationType;
        KeyValuePair<int, string> selectedChannelAOutputTypeValue;
        KeyValuePair<int, string> selectedChannelBOutputTypeValue;
        KeyValuePair<int, string> selectedOutputType;
        CalibrationPoint calibrationPoint;

        #endregion

        #region User Defined Data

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

        public bool IsVisible
        {
            get => isVisible;
            set => RaiseAndSetIfChanged(ref isVisible, value);
        }

        public bool IsObservedReadingChanged
        {
            get => isObservedReadingChanged;
            set => RaiseAndSetIfChanged(ref isObservedReadingChanged, value);
        }

        public bool IsObservedReadingLocked
        {
            get => isObservedReadingLocked;
            set => RaiseAndSetIfChanged(ref isObservedReadingLocked, value);
        }

        public bool IsLowCalibrationChanged
        {
            get => isLowCalibrationChanged;
            set
            {
                isLowCalibrationChanged = value;
                // Recomputed from both backing fields on every assignment. This flag raises no
                // change notification of its own; only IsChanged does.
                IsChanged = isHighCalibrationChanged && isLowCalibrationChanged;
            }
        }

        public bool IsHighCalibrationChanged
        {
            get => isHighCalibrationChanged;
            set
            {
                isHighCalibrationChanged = value;
                IsChanged = isHighCalibrationChanged && isLowCalibrationChanged;
            }
        }

        public bool IsOutputTypeChanged
        {
            get => isOutputTypeChanged;
            set => RaiseAndSetIfChanged(ref isOutputTypeChanged, value);
        }

        public bool IsChanged
        {
            get => isChanged;
            set => RaiseAndSetIfChanged(ref isChanged, value);
        }

        public string CalibrationValue 
        {
            get => calibrationValue;
            set => RaiseAndSetIfChanged(ref calibrationValue, value);
        }

        public string CalibrationObservedReading 
        {
            get => calibrationObservedReading;
            set 
            { 
                // Marked as changed on every assignment, even when the new text equals the current
                // one.
                IsObservedReadingChanged = true;
                RaiseAndSetIfChanged(ref calibrationObservedReading, value);
            }
        }

        public string LowCalibrationValue
        {
            get => lowCalibrationValue;
            set
            {
                // Flags the low side before storing. Together with the high setter this drives
                // IsChanged: setting low and then high makes IsChanged true only after the second
                // assignment.
                IsLowCalibrationChanged = true;
                RaiseAndSetIfChanged(ref lowCalibrationValue, value);
            }
        }

        public string HighCalibrationValue
        {
            get => highCalibrationValue;
            set
            {
                IsHighCalibrationChanged = true;
                RaiseAndSetIfChanged(ref highCalibrationValue, value);
            }
        }

        public string ChannelAOutputType
        {
            get => channelAOutputType;
            set => RaiseAndSetIfChanged(ref channelAOutputType, value);
        }

        public string ChannelBOutputType
        {
            get => channelBOutputType;
            set => RaiseAndSetIfChanged(ref channelBOutputType, value);
        }

        public string CalibrationChannelAHigh 
        {
            get => calibrationChannelAHigh;
            set => RaiseAndSetIfChanged(ref calibrationChannelAHigh, value);
        }
        
        public string CalibrationChannelBHigh 
        {
            get => calibrationChannelBHigh;
            set => RaiseAndSetIfChanged(ref calibrationChannelBHigh, value);
        }
        public string CalibrationChannelALow 
        {
            get => calibrationChannelALow;
            set => RaiseAndSetIfChanged(ref calibrationChannelALow, value);
        }
        
        public string CalibrationChannelBLow 
        {
            get => calibrationChannelBLow;
            set => RaiseAndSetIfChanged(ref calibrationChannelBLow, value);
        }

        public string CalibrationType
        {
            get => calibrationType;
            set => RaiseAndSetIfChanged(ref calibrationType, value);
        }

        /// <summary>
        /// Non-RT50 devices offer the first four output types and RT50 devices only the first two.
        /// A new list is built on each read.
        /// </summary>
        public object ChannelAOutputTypeValue
        {
            get
            {
                if(!IsRT50Device)
                    return ConfigurationManager.GetChannelOutputType().Take(4).ToList();
                else
                    return ConfigurationManager.GetChannelOutputType().Take(2).ToList();
            }            
        }

        /// <summary>
        /// Channel B offers every output type after the first four, whatever the device kind.
        /// </summary>
        public object ChannelBOutputTypeValue => ConfigurationManager.GetChannelOutputType().Skip(4).ToList();

        public KeyValuePair<int, string> SelectedChannelAOutputTypeValue
        {
            get
            {
                // The selection is rebuilt from the stored key string rather than from the backing
                // field. A null string converts to 0, and non-numeric text throws FormatException.
                var response = Convert.ToInt32(ChannelAOutputType);
                // The cast holds only while ChannelAOutputTypeValue returns a list of
                // KeyValuePair<int, string>.
                return GetEnumValue(response, ((List < KeyValuePair<int, string>>)ChannelAOutputTypeValue));
            }
            set
            {
                // Stores the key as text so the getter can find it again. Choosing the pair with
                // key 3 writes "3", and the next read converts that back to 3 and returns the
                // matching entry.
                ChannelAOutputType = value.Key.ToString();
                RaiseAndSetIfChanged(ref selectedChannelAOutputTypeValue, value);
            }
        }

        public KeyValuePair<int, string> SelectedChannelBOutputTypeValue
        {
            get
            {
                var response = Convert.ToInt32(ChannelBOutputType);
                return GetEnumValue(response, ((List < KeyValuePair<int, string>>)ChannelBOutputTypeValue));
            }
            set
            {
                ChannelBOutputType = value.Key.ToString();
                RaiseAndSetIfChanged(ref selectedChannelBOutputTypeValue, value);
            }
        }

        /// <summary>
        /// Returns the first entry whose key matches. If none matches, the result is the default
        /// pair with key 0 and a null value. For example, an RT50 device whose channel A key lies
        /// beyond the first two entries gets that default.
        /// </summary>
        KeyValuePair<int, string> GetEnumValue(int outputType, List<KeyValuePair<int, string>> collection)
        {
           return collection.Where(item => item.Key == outputType).FirstOrDefault();
        }


        public object SelectOutputType
        {
            get
            {
                // When the power source is not DC, the first output type is left out of the
                // choices.
                if (!IsPowerSourceDC)
                    return ConfigurationManager.GetOutputType().Skip(1).ToList();

                return ConfigurationManager.GetOutputType().ToList();
            }
        }

        public KeyValuePair<int, string> SelectedOutputType
        {
            get => selectedOutputType;
            set => RaiseAndSetIfChanged(ref selectedOutputType, value);
        }

        public CalibrationPoint CalibrationPoint
        {
            get => calibrationPoint;
            set => RaiseAndSetIfChanged(ref calibrationPoint, value);
        }

        #endregion

    }
}
