using GalreVo.Constants;
using GalreVo.Manager;
using GalreVo.ViewModels;

namespace GalreVo.Models
{
    public class DisplaySettingsModel:BaseViewModel
    {
        /// <summary>
        /// Starts true, so the screen shows until something sets it false.
        /// </summary>
        bool isVisible = true;
        bool isRT50Device;
        bool backlightEnabled;
        bool backlightAlwaysON;
        string backlightONTime;
        string gateTime;
        string powerSource;
        bool isBacklightEnabled;
        bool isBacklightONTime;
        bool isChanged;

        /// <summary>
        /// Makes dispaly settings screen visible for BT Device
        /// </summary>
        public bool IsVisible
        {
            get => isVisible;
            set => RaiseAndSetIfChanged(ref isVisible, value);
        }

        /// <summary>
        /// Equals to true if the connected bt device is RT50
        /// </summary>
        public bool IsRT50Device
        {
            get => isRT50Device;
            set => RaiseAndSetIfChanged(ref isRT50Device, value);
        }
        /// <summary>
        /// Equals to true if user has enabled the backlight
        /// </summary>
        public bool BacklightEnabled
        {
            get => backlightEnabled;
            set
            {
                // Compared before storing, so any real change sets IsChanged, including the first
                // one away from the default false.
                if (backlightEnabled != value)
                {
                    IsChanged = true;
                }
                RaiseAndSetIfChanged(ref backlightEnabled, value);
            }
        }
        /// <summary>
        /// Equals to true if user has enabled the backlight always on feature
        /// </summary>
        public bool BacklightAlwaysON
        {
            get => backlightAlwaysON;
            set
            {
                if (backlightAlwaysON != value)
                {
                    IsChanged = true;
                }
                RaiseAndSetIfChanged(ref backlightAlwaysON, value);
            }
        }
        /// <summary>
        /// Backlight turn On time value set by the user
        /// </summary>
        public string BacklightONTime
        {
            get => backlightONTime;
            set
            {
                // A null old value means nothing has been set yet, so the first assignment does
                // not mark the page changed; later differing values do.
                if (backlightONTime != null)
                {
                    if (backlightONTime != value)
                    {
                        IsChanged = true;
                    }
                }
                RaiseAndSetIfChanged(ref backlightONTime, value);
            }
        }
        /// <summary>
        /// Gate time value set by the user
        /// </summary>
        public string GateTime
        {
            get => gateTime;
            set 
            { 
                // Same rule as BacklightONTime: an assignment made while the old value is null
                // never sets IsChanged.
                if(gateTime != null)
                {
                    if (gateTime != value)
                    {
                        IsChanged = true;
                    }
                }
                RaiseAndSetIfChanged(ref gateTime, value);
            }
        }
        /// <summary>
        /// Represents whether the device is connected on power source or battery
        /// </summary>
        public string PowerSource
        {
            get => powerSource;
            // Setting PowerSource does not mark the page changed.
            set => RaiseAndSetIfChanged(ref powerSource, value);
        }
        /// <summary>
        /// Display backlitghing state disable/enable
        /// </summary>
        public bool IsBacklightEnabled
        {
            // IsBacklightEnabled and IsBacklightONTime are plain flags; unlike BacklightEnabled
            // they never touch IsChanged.
            get => isBacklightEnabled;
            set => RaiseAndSetIfChanged(ref isBacklightEnabled, value);
        }
        /// <summary>
        /// Equals to true if backlight always on is disables
        /// </summary>
        public bool IsBacklightONTime
        {
            get => isBacklightONTime;
            set => RaiseAndSetIfChanged(ref isBacklightONTime, value);
        }
        /// <summary>
        /// Equals to true if any option in this page is changed from its original/default device value otherwise false
        /// </summary>
        public bool IsChanged
        {
            // Nothing in this class sets it back to false; the setters above only ever set it to
            // true.
            get => isChanged;
            set => RaiseAndSetIfChanged(ref isChanged, value);
        }
        /// <summary>
        /// Actual value format sent to device for gate time selected by the user
        /// </summary>
        public string GateTimeActualValue { get; internal set; }
        /// <summary>
        /// Actual value format sent to device for backlight ON time selected by the user
        /// </summary>
        public string BacklightONTimeActualValue { get; internal set; }
    }
}
