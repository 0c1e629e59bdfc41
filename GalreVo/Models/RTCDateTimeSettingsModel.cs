/*
 * Models a device clock and its contract time for data binding, with ReactiveUI change
 * notifications on every property it stores. Reported clock parts arrive as strings: setting year,
 * month or day rebuilds the display text CurrentDate, and setting hour, minute or second rebuilds
 * CurrentTime. Editable fields can be separate strings or DateTime and TimeSpan picker values.
 * When one differs from the value held, it sets IsRTCDateChanged, IsRTCTimeChanged,
 * IsContractChanged or IsResetTotalChanged. These flags are only ever set to true inside this
 * class, so clearing them is left to callers.
 */
using System;
using System.Globalization;
using GalreVo.ViewModels;
using ReactiveUI;

namespace GalreVo.Models
{
    public class RTCDateTimeSettingsModel : BaseViewModel
    {
        #region Private Declaration

        /// <summary>
        /// Fixes the parse culture to en-US so that GetDate reads its joined text as
        /// month/day/year, whatever the current culture is.
        /// </summary>
        CultureInfo cultureinfo = new CultureInfo("en-US");

        #region RTC Time and Date only
        private bool isResetTotalChanged;
        private bool isRT50Device;
        private bool isRTCDateChanged;
        private bool isRTCTimeChanged;
        private bool isContractChanged;

        private string currentDate;
        private string currentTime;
        private string currentYear;
        private string currentMonth;
        private string currentDay;
        private string currentSecond;
        #endregion

        #region RT50 Only
        private string currentMinute;
        private string currentHour;
        private string contractHour;
        private string contractMinute;
        private bool totalReset;
        #endregion

        #region Set Date and Time
        private string rTCDateYear;
        private string rTCDateMonth;
        private string rTCDateDay;
        private string rTCTimeSecond;
        private string rTCTimeMinute;
        private string rTCTimeHour;
        private DateTime selectedCurrentDate;
        private TimeSpan selectedCurrentTime;
        private TimeSpan selectedContractTime;

        #endregion
        #endregion

        #region Public Declaration

        #region RTC Time and Date only

        /// <summary>
        /// Plain auto-property without change notification, and only code in this assembly can set
        /// it.
        /// </summary>
        public bool IsDataPolling { get; internal set; }

        public bool IsResetTotalChanged { get => isResetTotalChanged; set => this.RaiseAndSetIfChanged(ref isResetTotalChanged, value, nameof(IsResetTotalChanged)); }
        public bool IsRT50Device { get => isRT50Device; set => this.RaiseAndSetIfChanged(ref isRT50Device, value, nameof(IsRT50Device)); }

        public bool IsRTCDateChanged { get => isRTCDateChanged; set => this.RaiseAndSetIfChanged(ref isRTCDateChanged, value, nameof(IsRTCDateChanged)); }
        public bool IsRTCTimeChanged { get => isRTCTimeChanged; set => this.RaiseAndSetIfChanged(ref isRTCTimeChanged, value, nameof(IsRTCTimeChanged)); }
        public bool IsContractChanged { get => isContractChanged; set => this.RaiseAndSetIfChanged(ref isContractChanged, value, nameof(IsContractChanged)); }

        public string CurrentDate { get => currentDate; set => this.RaiseAndSetIfChanged(ref currentDate, value, nameof(CurrentDate)); }
        public string CurrentTime { get => currentTime; set => this.RaiseAndSetIfChanged(ref currentTime, value, nameof(CurrentTime)); }

        public string CurrentYear
        {
            get => currentYear; set
            {
                this.RaiseAndSetIfChanged(ref currentYear, value, nameof(CurrentYear));
                // CurrentDate is recomputed after every part, so it stays empty until year, month
                // and day are all set and form a valid date.
                CurrentDate = GetDate();
            }
        }

        public string CurrentMonth
        {
            get => currentMonth; set
            {
                this.RaiseAndSetIfChanged(ref currentMonth, value, nameof(CurrentMonth));
                CurrentDate = GetDate();
            }
        }

        public string CurrentDay
        {
            get => currentDay; set
            {
                this.RaiseAndSetIfChanged(ref currentDay, value, nameof(CurrentDay));
                CurrentDate = GetDate();
            }
        }

        public string CurrentSecond
        {
            get => currentSecond; set
            {
                this.RaiseAndSetIfChanged(ref currentSecond, value, nameof(CurrentSecond));
                // The second is stored, but GetTime uses only hour and minute, so a change of
                // seconds alone leaves the text unchanged.
                CurrentTime = GetTime();
            }
        }
        #endregion

        #region RT50 Only
        public string CurrentMinute
        {
            get => currentMinute; set
            {
                this.RaiseAndSetIfChanged(ref currentMinute, value, nameof(CurrentMinute));
                CurrentTime = GetTime();
            }
        }

        public string CurrentHour
        {
            get => currentHour; set
            {
                this.RaiseAndSetIfChanged(ref currentHour, value, nameof(CurrentHour));
                CurrentTime = GetTime();
            }
        }

        public string ContractHour { get => contractHour;
            set
            {
                // The null check keeps the first assignment from counting as an edit. Later
                // differing values set IsContractChanged, which SelectedContractTime also sets.
                if(contractHour != null && contractHour != value)
                {
                    IsContractChanged = true;
                }
                this.RaiseAndSetIfChanged(ref contractHour, value, nameof(ContractHour));
            }
        }
        public string ContractMinute
        {
            get => contractMinute;
            set
            {
                if (contractMinute != null && contractMinute != value)
                {
                    IsContractChanged = true;
                }
                this.RaiseAndSetIfChanged(ref contractMinute, value, nameof(ContractMinute));
            }
        }
        public bool TotalReset
        {
            get => totalReset;
            set
            {
                // A bool has no null to guard against, so the first write of true over the default
                // false already marks a change. Writing false back marks one too, and the flag
                // stays set.
                if(totalReset != value)
                {
                    IsResetTotalChanged = true;
                }
                this.RaiseAndSetIfChanged(ref totalReset, value, nameof(TotalReset));
            }
        }
        #endregion

        #region Set Date and Time
        public string RTCDateYear { get => rTCDateYear;
            set
            {
                // Each date part follows the same rule: the first value is taken silently, and any
                // later differing value sets IsRTCDateChanged, which SelectedCurrentDate also
                // sets.
                if (rTCDateYear != null && rTCDateYear != value)
                {
                    IsRTCDateChanged = true;
                }
                this.RaiseAndSetIfChanged(ref rTCDateYear, value, nameof(RTCDateYear));
            }
        }
        public string RTCDateMonth
        {
            get => rTCDateMonth;
            set
            {
                if (rTCDateMonth != null && rTCDateMonth != value)
                {
                    IsRTCDateChanged = true;
                }
                this.RaiseAndSetIfChanged(ref rTCDateMonth, value, nameof(RTCDateMonth));
            }
        }
        public string RTCDateDay
        {
            get => rTCDateDay;
            set
            {
                if (rTCDateDay != null && rTCDateDay != value)
                {
                    IsRTCDateChanged = true;
                }
                this.RaiseAndSetIfChanged(ref rTCDateDay, value, nameof(RTCDateDay));
            }
        }
        public string RTCTimeSecond
        {
            get => rTCTimeSecond;
            set
            {
                // The time parts share IsRTCTimeChanged with SelectedCurrentTime and skip the
                // first assignment in the same way.
                if (rTCTimeSecond != null && rTCTimeSecond != value)
                {
                    IsRTCTimeChanged = true;
                }
                this.RaiseAndSetIfChanged(ref rTCTimeSecond, value, nameof(RTCTimeSecond));
            }
        }
        public string RTCTimeMinute
        {
            get => rTCTimeMinute;
            set
            {
                if (rTCTimeMinute != null && rTCTimeMinute != value)
                {
                    IsRTCTimeChanged = true;
                }
                this.RaiseAndSetIfChanged(ref rTCTimeMinute, value, nameof(RTCTimeMinute));
            }
        }
        public string RTCTimeHour
        {
            get => rTCTimeHour;
            set
            {
                if (rTCTimeHour != null && rTCTimeHour != value)
                {
                    IsRTCTimeChanged = true;
                }
                this.RaiseAndSetIfChanged(ref rTCTimeHour, value, nameof(RTCTimeHour));
            }
        }

        public DateTime SelectedCurrentDate
        {
            get => selectedCurrentDate;
            set
            {
                if (value != selectedCurrentDate)
                {
                    // A date still at default(DateTime) counts as unset, so the first real date
                    // assigned does not mark a change.
                    if (!selectedCurrentDate.Equals(default(DateTime)))
                        IsRTCDateChanged = true;
                }
                this.RaiseAndSetIfChanged(ref selectedCurrentDate, value, nameof(SelectedCurrentDate));
            }
        }
        public TimeSpan SelectedCurrentTime
        {
            get => selectedCurrentTime;
            set
            {
                // There is no such guard here: the default is zero, so the first non-zero time
                // assigned already sets IsRTCTimeChanged.
                if (value != selectedCurrentTime)
                {
                    IsRTCTimeChanged = true;
                }
                this.RaiseAndSetIfChanged(ref selectedCurrentTime, value, nameof(SelectedCurrentTime));
            }
        }
        public TimeSpan SelectedContractTime
        {
            get => selectedContractTime;
            set
            {
                // As with SelectedCurrentTime, the first non-zero contract time already sets
                // IsContractChanged.
                if (value != selectedContractTime)
                {
                    IsContractChanged = true;
                }
                this.RaiseAndSetIfChanged(ref selectedContractTime, value, nameof(SelectedContractTime));
            }
        }


        private string GetDate()
        {
            string selectedDate = string.Empty;
            // Joins the parts as month/day/year. A null part or an impossible combination, such as
            // month 4 with day 31, makes TryParse fail, and the empty string is returned instead
            // of an exception being thrown.
            if (CurrentDay != null && CurrentMonth != null && CurrentYear != null
                && DateTime.TryParse(CurrentMonth + "/" + CurrentDay + "/" + CurrentYear, cultureinfo, DateTimeStyles.None, out DateTime date))
            {
                // Formats with the current culture, so the month name is written in that culture's
                // language.
                selectedDate = date.ToString("MMMM dd, yyyy");
            }
            return selectedDate;
        }

        private string GetTime()
        {
            // Convert.ToInt32 gives 0 for a null part, so before the minute arrives an hour of 14
            // yields 14:00; non-numeric text throws FormatException. The seconds are always set to
            // 0.
            TimeSpan tspan = new TimeSpan(Convert.ToInt32(CurrentHour), Convert.ToInt32(CurrentMinute), 0);
            // Adding the span to today's midnight lets the value be formatted as a clock time; an
            // hour of 24 or more rolls into the next day rather than failing.
            DateTime selectedTime = DateTime.Today.Add(tspan);

            // Uses the twelve-hour format with a designator: hour 14 and minute 5 give "02:05 PM"
            // under a culture that uses AM and PM.
            return selectedTime.ToString("hh:mm tt");
        }
        #endregion

        #endregion
    }
}
