/*
 * Enumerations for the settings pages, the calibration points and the meter's unit, filter and
 * output choices. Members given explicit numbers keep those integer values whatever their order,
 * and each Description holds the short label for its member.
 */
using System.ComponentModel;

namespace GalreVo.Constants
{
    /// <summary>The settings page whose entry the menu shows in bold.</summary>
    public enum ScreenName
    {
        /// <summary>
        /// ScreenName members have no explicit numbers, so inserting one shifts the integer value
        /// of every member after it.
        /// </summary>
        Default,
        SystemSettingsPage,
        OutputSettingsPage,
        OutputCalibrationPage,
        LinearizerPage,
        DiagnosticsPage,
        DeviceLogPage,
        RTCDateTimeSettingsPage,
        DisplaySettingsPage,
        AboutPage,
    }

    public enum CalibrationPoint
    {
        /// <summary>
        /// These are declared without numbers, so Low is 0 and High is 1 by position.
        /// </summary>
        Low,
        High,
    }

    public enum VolumeBaseType
    {
        [Description("pl")] Pl = 0,
        [Description("oz")] Oz = 1,
        [Description("gal")] Gal = 2,
        [Description("bbl")] Bbl = 3,
        [Description("cc")] Cc = 4,
        [Description("CM")] CM = 5,
        [Description("mL")] ML = 6,
        [Description("lt")] Lt = 7,
    }

    public enum TimeBaseType
    {
        [Description("s")] Second = 0,
        [Description("min")] Minute = 1,
        [Description("hr")] Hour = 2,
        [Description("dy")] Day = 3,
    }

    public enum FilterSensitivityType
    {
        [Description("Low")] Low = 0,
        [Description("Medium")] Medium = 1,
        [Description("High")] High = 2,
    }

    public enum OutputType
    {
        [Description("Voltage")] Voltage = 0,
        [Description("Current")] Current = 1,
    }

    public enum OutputScale
    {
        /// <summary>
        /// Each label gives only the range. The unit is carried in the member name: volts for
        /// values 0 to 3 and milliamps for 4.
        /// </summary>
        [Description("0-5")] ZeroToFiveVolt = 0,
        [Description("1-5")] OneToFiveVolt = 1,
        [Description("0-10")] ZeroToTenVolt = 2,
        [Description("2-10")] TwoToTenVolt = 3,
        [Description("4-20")] FourToTwentyMilliAmp = 4,
    }
}
