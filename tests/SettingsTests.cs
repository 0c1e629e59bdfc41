/*
 * Checks the system and display settings screens of a connected meter: the values read on open,
 * the IsChanged flag after edits, what the set command writes to the meter's indexes, and that
 * opening the screen again shows the saved values. Other tests show an emptied field refilled from
 * its read value, index 210 leaving max flow rate out on an RT50, and turning the backlight off
 * disabling the settings that depend on it.
 */
using System.Collections.Generic;
using GalreVo.ViewModels;
using Xunit;

namespace GalreVo.Tests
{
    public class SettingsTests : AppTest
    {
        private SystemSettingsViewModel OpenSystemSettings(DeviceDataViewModel data)
        {
            Menu(data.TapCommand, "SystemSettingsVisibility");
            var settings = Modal<SystemSettingsViewModel>();
            // Each opener waits for a field the screen reads and for IsReadingData to turn false.
            Eventually(() => settings.SystemSettingsModel.BluetoothName != null && !settings.IsReadingData);
            return settings;
        }

        private DisplaySettingsViewModel OpenDisplaySettings(DeviceDataViewModel data)
        {
            Menu(data.TapCommand, "DisplaySettingsVisibility");
            var settings = Modal<DisplaySettingsViewModel>();
            Eventually(() => settings.DisplaySettingsModel.BacklightONTime != null && !settings.IsReadingData);
            return settings;
        }

        [Fact]
        public void SystemSettingsWritesWhatChangedAndReadsBack()
        {
            var data = Connect("RT50");
            var settings = OpenSystemSettings(data);
            var model = settings.SystemSettingsModel;
            Assert.Equal("100.0", model.KFactor);
            Assert.Equal("Max Flow Rate (gal/min)", model.MaxFlowRateLabelText);
            Assert.Equal(new KeyValuePair<int, string>(2, "gal"), model.SelectedTotalVolumeBase);
            // Index 102 is changed on the meter after the screen has read it; the check after
            // saving shows the save leaves it at "2".
            Meter("RT50")[102] = "2";

            model.KFactor = "98.5";
            // KFactor goes to index 101, and the key 7 of the chosen flow volume base goes to
            // index 3.
            model.SelectedFlowVolumeBase = new KeyValuePair<int, string>(7, "lt");
            Assert.True(model.IsChanged);
            settings.SystemSettingsSetCommand.Execute(null);

            Eventually(() => Toasted("System Settings have been saved."));
            Assert.Equal("98.5", Meter("RT50")[101]);
            Assert.Equal("7", Meter("RT50")[3]);
            Assert.Equal("2", Meter("RT50")[102]);
            Assert.False(model.IsChanged);

            settings.TapCommandBackPageNavigation.Execute(null);
            // Opened again through the same connection, so the values come from a new read of the
            // meter.
            var reopened = OpenSystemSettings(data).SystemSettingsModel;
            Assert.Equal("98.5", reopened.KFactor);
            Assert.Equal("lt", reopened.SelectedFlowVolumeBase.Value);
        }

        [Fact]
        public void EmptiedSystemSettingsFieldGetsItsReadValueBack()
        {
            var settings = OpenSystemSettings(Connect("FAC"));

            settings.SystemSettingsModel.MaxFlowRate = "";
            settings.MaxFlowRateUnfocused.Execute(null);

            // Emptying the field and leaving it restores "100.0", the value read on open.
            Assert.Equal("100.0", settings.SystemSettingsModel.MaxFlowRate);
        }

        [Fact]
        public void MaxFlowRateIsLeftOutForAnRT50OnAnotherPowerSource()
        {
            // Index 210 at "3" on an RT50 turns max flow rate off and leaves it unread (null).
            Meter("RT50")[210] = "3";
            var settings = OpenSystemSettings(Connect("RT50"));

            Assert.False(settings.SystemSettingsModel.IsMaxFlowRateSupported);
            Assert.Null(settings.SystemSettingsModel.MaxFlowRate);
        }

        [Fact]
        public void DisplaySettingsWritesAndReadsBack()
        {
            var data = Connect("RT50");
            var settings = OpenDisplaySettings(data);
            var model = settings.DisplaySettingsModel;
            Assert.Equal("1000", model.GateTime);
            Assert.True(model.BacklightEnabled);
            Assert.True(model.IsBacklightONTime);

            model.GateTime = "1500";
            model.BacklightONTime = "45";
            Assert.True(model.IsChanged);
            settings.SetBacklightSettingCommand.Execute(null);

            Eventually(() => Toasted("Display Settings have been saved."));
            // GateTime is written to index 163 and BacklightONTime to index 162.
            Assert.Equal("1500", Meter("RT50")[163]);
            Assert.Equal("45", Meter("RT50")[162]);

            settings.TapCommandBackPageNavigation.Execute(null);
            var reopened = OpenDisplaySettings(data).DisplaySettingsModel;
            Assert.Equal("1500", reopened.GateTime);
            Assert.Equal("45", reopened.BacklightONTime);
        }

        [Fact]
        public void BacklightOffDisablesAlwaysOnAndOnTime()
        {
            // With index 161 at "1", the backlight controls are enabled but the on-time field is
            // not.
            Meter("RT50")[161] = "1";
            var settings = OpenDisplaySettings(Connect("RT50"));
            var model = settings.DisplaySettingsModel;
            Assert.True(model.IsBacklightEnabled);
            Assert.False(model.IsBacklightONTime);

            model.BacklightEnabled = false;
            // The toggle command turns always-on off and disables the on-time field when the
            // backlight is off, and counts as a change.
            settings.BacklightOperationToggleCommand.Execute(null);

            Assert.False(model.IsBacklightEnabled);
            Assert.False(model.BacklightAlwaysON);
            Assert.False(model.IsBacklightONTime);
            Assert.True(model.IsChanged);
        }
    }
}
