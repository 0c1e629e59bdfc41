/*
 * Drives the device-information screens of a connected meter through the app's view models and
 * checks them against the simulated meter that Meter returns. Each test connects by type name,
 * opens a screen by passing the device's TapCommand and a visibility key to Menu, takes the view
 * model from Modal, and waits with Eventually until the first read has finished. Writes are
 * checked twice: through the toast text the app shows, and through the meter's indexed values,
 * clock or log slots.
 */
using System;
using System.Globalization;
using System.Threading;
using GalreVo.ViewModels;
using Plugin.Clipboard;
using Xunit;

namespace GalreVo.Tests
{
    public class DeviceInfoTests : AppTest
    {
        /// <summary>
        /// Fixed culture, so "MMMM dd, yyyy" gives English month names whatever culture the test
        /// machine runs under.
        /// </summary>
        private static readonly CultureInfo English = new CultureInfo("en-US");

        private RTCDateTimeSettingsViewModel OpenRtc(DeviceDataViewModel data)
        {
            Menu(data.TapCommand, "DateTimeSettingsVisibility");
            var rtc = Modal<RTCDateTimeSettingsViewModel>();
            // All three conditions are waited for together: ContractHour and CurrentTime set and
            // IsReadingData false mean the first read is done, so the assertions that follow do
            // not race it.
            Eventually(() => rtc.RTCDateTimeSettingsModel.ContractHour != null && !rtc.IsReadingData && rtc.RTCDateTimeSettingsModel.CurrentTime != null);
            return rtc;
        }

        private DeviceLogViewModel OpenLog()
        {
            Menu(Connect("RT50").TapCommand, "DeviceLogVisibility");
            var log = Modal<DeviceLogViewModel>();
            Eventually(() => log.DeviceLogData != null);
            return log;
        }

        [Fact]
        public void RtcShowsTheRunningClockAndSetsDateTimeAndContractTime()
        {
            var rtc = OpenRtc(Connect("RT50"));
            var model = rtc.RTCDateTimeSettingsModel;
            // The shown date must equal the meter's own Clock formatted the same way, so 15 March
            // 2030 reads "March 15, 2030".
            Assert.Equal(Meter("RT50").Clock.ToString("MMMM dd, yyyy", English), model.CurrentDate);
            Assert.Equal("6", model.ContractHour);

            model.SelectedCurrentDate = new DateTime(2030, 3, 15);
            rtc.SetRTCDateCommand.Execute(null);
            Eventually(() => Toasted("Date has been set."));
            Assert.Equal(new DateTime(2030, 3, 15), Meter("RT50").Clock.Date);
            Eventually(() => model.CurrentDate == "March 15, 2030");

            model.SelectedCurrentTime = new TimeSpan(8, 30, 0);
            rtc.SetRTCTimeCommand.Execute(null);
            Eventually(() => Toasted("Time has been set."));
            // Either minute is accepted because the meter clock keeps running after 08:30 is set
            // and may tick over before the screen shows it.
            Eventually(() => model.CurrentTime == "08:30 AM" || model.CurrentTime == "08:31 AM");

            model.SelectedContractTime = new TimeSpan(7, 45, 0);
            rtc.SetContractTimeCommand.Execute(null);
            Eventually(() => Toasted("Contract Time has been set."));
            // The contract time is split into hour and minute: 7:45 is stored as "7" at index 191
            // and "45" at index 192, with no leading zero.
            Assert.Equal("7", Meter("RT50")[191]);
            Assert.Equal("45", Meter("RT50")[192]);

            // TotalReset set to true is what shows up as "1" at index 190 once the enable command
            // has run.
            model.TotalReset = true;
            rtc.SetContractTimeEnabledCommand.Execute(null);
            Eventually(() => Toasted("Contract Time has been enabled."));
            Assert.Equal("1", Meter("RT50")[190]);
        }

        [Fact]
        public void RtcDateRollingOverToAShorterMonthShowsOnceItsDayArrives()
        {
            var rtc = OpenRtc(Connect("RT50"));
            // With Answers off on the meter, the date checked below comes only from the reply
            // strings assigned to rtc.Value.
            Meter("RT50").Answers = false;
            Thread.Sleep(200);

            // Each reply is "$got,<index>,<value>" ended by a carriage return, and one string may
            // carry several: here indexes 180, 181 and 182 carry year 2031, month 1 and day 31.
            rtc.Value = "$got,180,2031\r$got,181,1\r$got,182,31\r";
            Assert.Equal("January 31, 2031", rtc.RTCDateTimeSettingsModel.CurrentDate);
            // Month and day arrive in separate replies; the in-between pair of month 2 with day 31
            // is no valid date, and the test only requires "February 01, 2031" once the day reply
            // has been applied.
            rtc.Value = "$got,181,2\r";
            rtc.Value = "$got,182,1\r";
            Assert.Equal("February 01, 2031", rtc.RTCDateTimeSettingsModel.CurrentDate);
        }

        [Fact]
        public void DiagnosticsPollsTheRawFrequency()
        {
            Menu(Connect("FAC").TapCommand, "DiagnosticsVisibility");
            var diagnostics = Modal<DiagnosticsViewModel>();

            Eventually(() => diagnostics.DiagnosticsModel.RawFrequency == "125.0");
            Assert.Equal("Hz", diagnostics.DiagnosticsModel.RawFrequencyUnit);
            // Changing index 20 after the first reading checks that the screen keeps reading the
            // frequency, not only once on open.
            Meter("FAC")[20] = "130.5";
            Eventually(() => diagnostics.DiagnosticsModel.RawFrequency == "130.5");
        }

        [Fact]
        public void DeviceLogListsTheEntriesAndCopiesThem()
        {
            var log = OpenLog();

            // The default RT50 log gives five entries, and the entry numbered 29 is listed first.
            Assert.Equal(5, log.DeviceLogData.Count);
            var newest = log.DeviceLogData[0];
            Assert.Equal("29", newest.Index);
            Assert.Equal("127", newest.Total);
            Assert.Equal("102350", newest.GrandTotal);
            // Expected value: yesterday at midnight as Unix seconds, turned back into a DateTime
            // through DateTimeOffset and formatted with the current culture's ToString.
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds((long)(DateTime.Today.AddDays(-1) - new DateTime(1970, 1, 1)).TotalSeconds).DateTime.ToString(), newest.DateTime);

            log.CopyDeviceLogCommand.Execute(null);
            Assert.Equal("Device log copied and ready to paste", AlertTitled("Device Log Copied").Message);
            // The clipboard holds CSV text: the header first, then the newest entry as date, total
            // and grand total.
            var lines = CrossClipboard.Current.GetText().Split(Environment.NewLine);
            Assert.Equal("Date,Total (gal),Grand Total (gal)", lines[0]);
            Assert.Equal(newest.DateTime + ",127,102350", lines[1]);
        }

        [Fact]
        public void DeviceLogShowsMissingValuesAsZeroAndEndsAtAnEmptySlot()
        {
            // In a slot, 86400 seconds counted from 2000-01-01 gives January 2, 2000, the -1 is
            // shown as grand total "0", and 12 is the total. Slot 27 set to "0,-1,-1" ends the
            // list, so only two entries appear.
            Meter("RT50").Log[29] = "86400,-1,12";
            Meter("RT50").Log[27] = "0,-1,-1";

            var log = OpenLog();

            Assert.Equal(2, log.DeviceLogData.Count);
            Assert.Equal("0", log.DeviceLogData[0].GrandTotal);
            Assert.Equal("12", log.DeviceLogData[0].Total);
            Assert.Equal(new DateTime(2000, 1, 2).ToString(), log.DeviceLogData[0].DateTime);
        }

        [Fact]
        public void AboutDeviceShowsWhatTheMeterHolds()
        {
            Menu(Connect("RT50").TapCommand, "AboutVisibility");
            var about = Modal<AboutDeviceViewModel>();

            // IsReadingData turning false is the only wait; then each field is compared with the
            // meter's type, name and index 4.
            Eventually(() => !about.IsReadingData);
            Assert.Equal("RT50", about.DeviceDetailsModel.DeviceType);
            Assert.Equal(Meter("RT50").Name, about.DeviceDetailsModel.DeviceName);
            Assert.Equal("3.2.1", about.DeviceDetailsModel.FirmwareVersion);
            Assert.Equal(Meter("RT50")[4], about.DeviceDetailsModel.SerialNumber);
        }
    }
}
