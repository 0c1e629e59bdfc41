/*
 * Collects the identifiers of the meter's two Bluetooth characteristics and the text commands the
 * app sends to it, each a whole line ending in carriage return and line feed. Get commands are
 * sent as they stand. Set commands are composite format strings whose placeholders string.Format
 * fills before the text is encoded and written, as LinearizerDataViewModel does for the linearizer
 * commands. The integer constants repeat the register addresses of the date, time and
 * contract-total commands, so the two lists have to change together.
 */
using System;

namespace GalreVo.Constants
{
    /// <summary>
    /// The meter's commands: "$get,ADDR" answered by "$got,ADDR,VALUE,DEFAULT", "$set,ADDR,VALUE" answered by "$sot,ADDR,VALUE",
    /// "$getlog,IDX" answered by "$gotlog,...", "$getlt,IDX"/"$setlt,IDX,FREQ,KFACTOR" for the linearizer table, and "$type".
    /// </summary>
    public static class Constant
    {
        // Transparent UART service: the meter notifies on TX and takes writes on RX.
        public static readonly Guid UUID_TRANSPARENT_TX_PRIVATE_CHAR = new Guid("49535343-1e4d-4bd9-ba61-23c647249616");
        /// <summary>
        /// The same two values appear as TxUuid and RxUuid in MeterRadio, so a change to either
        /// side breaks the match with the other.
        /// </summary>
        public static readonly Guid UUID_TRANSPARENT_RX_PRIVATE_CHAR = new Guid("49535343-8841-43f4-a8d4-ecbe34729bb3");

        // RTC addresses.
        public const int SET_DATE_YEAR = 170;
        public const int SET_DATE_MONTH = 171;
        public const int SET_DATE_DAY = 172;
        public const int SET_RTC = 173;
        public const int SET_TIME_HOUR = 174;
        public const int SET_TIME_MINUTE = 175;
        public const int SET_TIME_SECOND = 176;
        /// <summary>
        /// 173 and 177 are the addresses that COMMAND_DATE_RTC_UPDATE and COMMAND_TIME_RTC_UPDATE
        /// write; neither address has a get command below.
        /// </summary>
        public const int SET_RTC_TIME = 177;
        /// <summary>
        /// 180 to 185 are only read: the commands below for these addresses are all gets, named
        /// without the _GET suffix.
        /// </summary>
        public const int SET_CURRENT_DATE_YEAR = 180;
        public const int SET_CURRENT_DATE_MONTH = 181;
        public const int SET_CURRENT_DATE_DAY = 182;
        public const int SET_CURRENT_TIME_HOUR = 183;
        public const int SET_CURRENT_TIME_MINUTE = 184;
        public const int SET_CURRENT_TIME_SECOND = 185;
        /// <summary>
        /// 190 to 192 are the addresses of the COMMAND_CONTRACT_ commands below, even though the
        /// last two have TIME names here.
        /// </summary>
        public const int SET_TOTAL_ENABLED = 190;
        public const int SET_TIME_HOUR_COUNTER = 191;
        public const int SET_TIME_MINUTE_COUNTER = 192;

        /// <summary>
        /// Unlike every other command here, the type query carries no address field.
        /// </summary>
        public const string COMMAND_DEVICE_TYPE_GET = "$type\r\n";
        public const string COMMAND_FIRMWARE_VERSION_GET = "$get,0\r\n";
        public const string COMMAND_BLUETOOTH_NAME_GET = "$get,1\r\n";
        /// <summary>
        /// string.Format puts the value in place of {0}, so a name of ABC gives "$set,1,ABC"
        /// followed by the line end.
        /// </summary>
        public const string COMMAND_BLUETOOTH_NAME_SET = "$set,1,{0}\r\n";
        public const string COMMAND_TIMEBASE_UNITS_GET = "$get,2\r\n";
        public const string COMMAND_FLOW_TIMEBASE_UNITS_SET = "$set,2,{0}\r\n";
        public const string COMMAND_VOLUMEBASE_UNITS_GET = "$get,3\r\n";
        public const string COMMAND_FLOW_VOLUMEBASE_UNITS_SET = "$set,3,{0}\r\n";
        public const string COMMAND_SERIAL_NUMBER_GET = "$get,4\r\n";
        /// <summary>
        /// This is one of two set commands with a fixed value and no placeholder; the other is
        /// COMMAND_RESET_DEVICE_SET. Both are sent as they stand, and passing them through
        /// string.Format would leave them unchanged.
        /// </summary>
        public const string COMMAND_DEVICE_PASSWORD_SET = "$set,5,7510\r\n";
        public const string COMMAND_VOLUMEBASE_TOTAL_UNIT_GET = "$get,10\r\n";
        public const string COMMAND_TOTAL_VOLUMEBASE_UNIT_SET = "$set,10,{0}\r\n";
        public const string COMMAND_MAX_FLOW_VOLUMEBASE_UNITS_GET = "$get,11\r\n";
        public const string COMMAND_MAX_FLOW_VOLUMEBASE_UNITS_SET = "$set,11,{0}\r\n";
        public const string COMMAND_MAX_FLOW_TIMEBASE_UNITS_GET = "$get,12\r\n";
        public const string COMMAND_MAX_FLOW_TIMEBASE_UNITS_SET = "$set,12,{0}\r\n";
        public const string COMMAND_DIAGNOSTICS_FREQUENCY_GET = "$get,20\r\n";
        public const string COMMAND_FLOW_RATE_USER_UNIT_GET = "$get,22\r\n";
        public const string COMMAND_VOLUME_TOTAL_GET = "$get,23\r\n";
        public const string COMMAND_VOLUME_GRAND_TOTAL_GET = "$get,24\r\n";
        /// <summary>
        /// Both reset commands still take their value through {0}, so the caller chooses what to
        /// send.
        /// </summary>
        public const string COMMAND_RESET_TOTAL_SET = "$set,25,{0}\r\n";
        public const string COMMAND_RESET_GRAND_TOTAL_SET = "$set,26,{0}\r\n";
        /// <summary>
        /// Channel A uses addresses 40 to 42 and channel B uses the same layout at 60 to 62:
        /// output, then forced output, then output type.
        /// </summary>
        public const string COMMAND_OUTPUT_CHANNEL_A_GET = "$get,40\r\n";
        public const string COMMAND_FORCED_OUTPUT_CHANNEL_A_GET = "$get,41\r\n";
        public const string COMMAND_FORCED_OUTPUT_CHANNEL_A_SET = "$set,41,{0}\r\n";
        public const string COMMAND_CHANNEL_A_OUTPUT_TYPE_GET = "$get,42\r\n";
        public const string COMMAND_CHANNEL_A_OUTPUT_TYPE_SET = "$set,42,{0}\r\n";
        public const string COMMAND_OUTPUT_CHANNEL_B_GET = "$get,60\r\n";
        public const string COMMAND_FORCED_OUTPUT_CHANNEL_B_GET = "$get,61\r\n";
        public const string COMMAND_FORCED_OUTPUT_CHANNEL_B_SET = "$set,61,{0}\r\n";
        public const string COMMAND_CHANNEL_B_OUTPUT_TYPE_GET = "$get,62\r\n";
        public const string COMMAND_CHANNEL_B_OUTPUT_TYPE_SET = "$set,62,{0}\r\n";
        public const string COMMAND_KFACTOR_GET = "$get,101\r\n";
        public const string COMMAND_KFACTOR_SET = "$set,101,{0}\r\n";
        public const string COMMAND_FILTER_SENSITIVITY_GET = "$get,102\r\n";
        public const string COMMAND_FILTER_SENSITIVITY_SET = "$set,102,{0}\r\n";
        public const string COMMAND_MAX_FLOW_RATE_GET = "$get,103\r\n";
        public const string COMMAND_MAX_FLOW_RATE_SET = "$set,103,{0}\r\n";
        /// <summary>
        /// Calibration addresses 140 to 144 have set commands only; none of them can be read back.
        /// </summary>
        public const string COMMAND_CAL_HIGH_READING_CHANNEL_A_SET = "$set,140,{0}\r\n";
        public const string COMMAND_CAL_LOW_READING_CHANNEL_A_SET = "$set,141,{0}\r\n";
        public const string COMMAND_CAL_HIGH_READING_CHANNEL_B_SET = "$set,142,{0}\r\n";
        public const string COMMAND_CAL_LOW_READING_CHANNEL_B_SET = "$set,143,{0}\r\n";
        public const string COMMAND_CAL_ACTIVATE_SET = "$set,144,{0}\r\n";
        /// <summary>
        /// The display settings sit at 160 to 163, and each has both a get and a set.
        /// </summary>
        public const string COMMAND_BACKLIGHT_ENABLED_GET = "$get,160\r\n";
        public const string COMMAND_BACKLIGHT_ENABLED_SET = "$set,160,{0}\r\n";
        public const string COMMAND_BACKLIGHT_ALWAYS_ON_GET = "$get,161\r\n";
        public const string COMMAND_BACKLIGHT_ALWAYS_ON_SET = "$set,161,{0}\r\n";
        public const string COMMAND_BACKLIGHT_ON_TIME_GET = "$get,162\r\n";
        public const string COMMAND_BACKLIGHT_ON_TIME_SET = "$set,162,{0}\r\n";
        public const string COMMAND_GATE_TIME_GET = "$get,163\r\n";
        public const string COMMAND_GATE_TIME_SET = "$set,163,{0}\r\n";
        public const string COMMAND_DATE_YEAR_GET = "$get,170\r\n";
        public const string COMMAND_DATE_YEAR_SET = "$set,170,{0}\r\n";
        public const string COMMAND_DATE_MONTH_GET = "$get,171\r\n";
        public const string COMMAND_DATE_MONTH_SET = "$set,171,{0}\r\n";
        public const string COMMAND_DATE_DAY_GET = "$get,172\r\n";
        public const string COMMAND_DATE_DAY_SET = "$set,172,{0}\r\n";
        public const string COMMAND_DATE_RTC_UPDATE = "$set,173,{0}\r\n";
        public const string COMMAND_TIME_HOUR_GET = "$get,174\r\n";
        public const string COMMAND_TIME_HOUR_SET = "$set,174,{0}\r\n";
        public const string COMMAND_TIME_MINUTE_GET = "$get,175\r\n";
        public const string COMMAND_TIME_MINUTE_SET = "$set,175,{0}\r\n";
        public const string COMMAND_TIME_SECOND_GET = "$get,176\r\n";
        public const string COMMAND_TIME_SECOND_SET = "$set,176,{0}\r\n";
        public const string COMMAND_TIME_RTC_UPDATE = "$set,177,{0}\r\n";
        public const string COMMAND_CURRENT_DATE_YEAR = "$get,180\r\n";
        public const string COMMAND_CURRENT_DATE_MONTH = "$get,181\r\n";
        public const string COMMAND_CURRENT_DATE_DAY = "$get,182\r\n";
        public const string COMMAND_CURRENT_TIME_HOUR = "$get,183\r\n";
        public const string COMMAND_CURRENT_TIME_MINUTE = "$get,184\r\n";
        public const string COMMAND_CURRENT_TIME_SECOND = "$get,185\r\n";
        public const string COMMAND_CONTRACT_TOTAL_ENABLED_GET = "$get,190\r\n";
        public const string COMMAND_CONTRACT_TOTAL_ENABLED_SET = "$set,190,{0}\r\n";
        public const string COMMAND_CONTRACT_TIME_HOUR_GET = "$get,191\r\n";
        public const string COMMAND_CONTRACT_TIME_HOUR_SET = "$set,191,{0}\r\n";
        public const string COMMAND_CONTRACT_TIME_MINUTE_GET = "$get,192\r\n";
        public const string COMMAND_CONTRACT_TIME_MINUTE_SET = "$set,192,{0}\r\n";
        public const string COMMAND_POWER_SOURCE_GET = "$get,210\r\n";
        public const string COMMAND_RESET_DEVICE_SET = "$set,254,1\r\n";
        /// <summary>
        /// The placeholder is an entry index, not an address, so index 3 gives "$getlog,3" followed
        /// by the line end.
        /// </summary>
        public const string COMMAND_DEVICE_LOG_GET = "$getlog,{0}\r\n";
        /// <summary>
        /// 120 is also written as a literal in LinearizerDataViewModel's reply parser, which
        /// matches it in $got and $sot replies. Changing the address here needs the same change
        /// there.
        /// </summary>
        public const string COMMAND_LINEARIZER_ENABLED_GET = "$get,120\r\n";
        /// <summary>
        /// LinearizerDataViewModel fills {0} with Convert.ToInt32 of the on/off flag, so true sends
        /// 1 and false sends 0.
        /// </summary>
        public const string COMMAND_LINEARIZER_ENABLED_SET = "$set,120,{0}\r\n";
        /// <summary>
        /// {0} is the zero-based row index. The view model asks for rows from 0 upward and stops at
        /// the first reply that has 0 for both frequency and K-factor.
        /// </summary>
        public const string COMMAND_LINEARIZER_ROW_GET = "$getlt,{0}\r\n";
        /// <summary>
        /// {0} is the row index, {1} the frequency and {2} the K-factor, all inserted as text. The
        /// view model clears a row by writing 0 and 0, so clearing row 4 sends "$setlt,4,0,0"
        /// followed by the line end.
        /// </summary>
        public const string COMMAND_LINEARIZER_ROW_SET = "$setlt,{0},{1},{2}\r\n";
    }
}
