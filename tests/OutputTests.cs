/*
 * Covers the output settings and output calibration screens of a connected meter. Settings tests
 * switch forcing on or off per channel, type a forced value, run the field's unfocused command to
 * check and format it, then save and read the meter's indexes. Calibration tests pick an output
 * type with Pick, force low and high nominal outputs, enter the observed readings and activate.
 * One test switches CurrentCulture to German to show that a typed value is still written with a
 * dot.
 */
using System.Globalization;
using System.Linq;
using GalreVo.ViewModels;
using Xamarin.Forms;
using Xunit;

namespace GalreVo.Tests
{
    public class OutputTests : AppTest
    {
        private OutputSettingsViewModel OpenOutputSettings(DeviceDataViewModel data)
        {
            Menu(data.TapCommand, "OutputSettingsVisibility");
            var settings = Modal<OutputSettingsViewModel>();
            // Both screens wait for ChannelBOutputType and for IsReadingData to turn false before
            // the test goes on.
            Eventually(() => settings.OutputSettingsModel.ChannelBOutputType != null && !settings.IsReadingData);
            return settings;
        }

        private OutputCalibrationViewModel OpenCalibration(DeviceDataViewModel data)
        {
            Menu(data.TapCommand, "OutputCalibrationVisibility");
            var calibration = Modal<OutputCalibrationViewModel>();
            Eventually(() => calibration.CalibrationModel.ChannelBOutputType != null && !calibration.IsReadingData);
            return calibration;
        }

        private static void Pick(OutputCalibrationViewModel calibration, int type)
        {
            // SelectOutputType is cast to a list of key/value pairs and the entry with the given
            // key becomes the selection; TapCommandOutput then applies it.
            calibration.CalibrationModel.SelectedOutputType = ((System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, string>>)calibration.CalibrationModel.SelectOutputType).First(t => t.Key == type);
            calibration.TapCommandOutput.Execute(null);
        }

        [Fact]
        public void OutputSettingsForceAnOutputAndTurnForcingOff()
        {
            var settings = OpenOutputSettings(Connect("FAC"));
            Assert.False(settings.ChannelAToggle);
            // Channel A starts with forcing off and output type "2".
            Assert.Equal("2", settings.OutputSettingsModel.ChannelAOutputType);

            settings.ChannelAToggle = true;
            settings.ChannelAForcedOutputToggle.Execute(null);
            settings.OutputSettingsModel.ForcedOutputChannelA = "5.5";
            settings.ForcedOutputAUnfocused.Execute(null);
            settings.OutputSettingsSetCommand.Execute(null);

            Eventually(() => Toasted("Output Settings have been saved."));
            // 5.5 is formatted to two decimals as "5.50", and the saved value appears at both
            // index 41 and index 40.
            Assert.Equal("5.50", Meter("FAC")[41]);
            Assert.Equal("5.50", Meter("FAC")[40]);
            Assert.True(settings.ChannelAToggle);

            settings.ChannelAToggle = false;
            settings.ChannelAForcedOutputToggle.Execute(null);
            settings.OutputSettingsSetCommand.Execute(null);
            // With forcing turned off, saving writes "-1" to index 41.
            Eventually(() => Meter("FAC")[41] == "-1");
        }

        [Fact]
        public void ForcedOutputsKeepTheirLimitsAndAnEmptiedFieldIsRestored()
        {
            // A value at index 61 makes channel B come up forced, with "12.00" as its read value.
            Meter("FAC")[61] = "12.00";
            var settings = OpenOutputSettings(Connect("FAC"));
            Assert.True(settings.ChannelBToggle);

            settings.OutputSettingsModel.ForcedOutputChannelB = "20.5";
            settings.ForcedOutputBUnfocused.Execute(null);
            // Channel B is a current output capped at 20.0; after the warning is dismissed, the
            // field goes back to its read value "12.00".
            Assert.Equal("Max for Current Output should be 20.0.", AlertTitled("Warning").Message);
            ConsoleRenderer.NextAlert().Answer(false);
            Assert.Equal("12.00", settings.OutputSettingsModel.ForcedOutputChannelB);

            settings.ChannelAToggle = true;
            settings.OutputSettingsModel.ForcedOutputChannelA = "10.1";
            settings.ForcedOutputAUnfocused.Execute(null);
            // Channel A is a voltage output, capped at 10.0.
            Assert.Equal("Max for Voltage Output should be 10.0.", AlertTitled("Warning").Message);
            ConsoleRenderer.NextAlert().Answer(false);

            // An emptied field is refilled with its read value instead of being kept empty.
            settings.OutputSettingsModel.ForcedOutputChannelB = "";
            settings.ForcedOutputBUnfocused.Execute(null);
            Assert.Equal("12.00", settings.OutputSettingsModel.ForcedOutputChannelB);
        }

        [Fact]
        public void ForcedOutputIsWrittenWithADotOnAPhoneThatWritesDecimalCommas()
        {
            var settings = OpenOutputSettings(Connect("FAC"));
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, yet the typed "7.5" must still become "7.50" and
            // reach index 41 with a dot.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                settings.ChannelAToggle = true;
                settings.ChannelAForcedOutputToggle.Execute(null);
                settings.OutputSettingsModel.ForcedOutputChannelA = "7.5";
                settings.ForcedOutputAUnfocused.Execute(null);
                Assert.Equal("7.50", settings.OutputSettingsModel.ForcedOutputChannelA);
                settings.OutputSettingsSetCommand.Execute(null);

                Eventually(() => Meter("FAC")[41] == "7.50" && Toasted("Output Settings have been saved."));
            }
            finally
            {
                // Restored so that later tests run under the original culture.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ChannelAIsHiddenForAnRT50OnLoopPower()
        {
            // Index 210 at "2" on an RT50 hides channel A: IsPowerSourceDC is false and no output
            // type is read for it.
            Meter("RT50")[210] = "2";
            var settings = OpenOutputSettings(Connect("RT50"));

            Assert.False(settings.OutputSettingsModel.IsPowerSourceDC);
            Assert.Null(settings.OutputSettingsModel.ChannelAOutputType);
        }

        [Fact]
        public void CalibrationForcesNominalOutputsRecordsReadingsAndActivates()
        {
            var calibration = OpenCalibration(Connect("FAC"));
            // Picking a type sets IsOutputTypeChanged before any nominal output is forced.
            Pick(calibration, 1);
            Assert.True(calibration.CalibrationModel.IsOutputTypeChanged);

            // For type 1, High forces 20 and Low forces 4 at index 61; the observed readings are
            // stored at 142 (high) and 143 (low), and activating writes "1" to 144.
            calibration.SetOutputTypeCommand.Execute("High");
            Eventually(() => Meter("FAC")[61] == "20");
            calibration.CalibrationModel.CalibrationObservedReading = "19.9";
            calibration.ObservedReadingCommand.Execute(null);
            Eventually(() => calibration.CalibrationModel.HighCalibrationValue == "19.9");
            Assert.Equal("19.9", Meter("FAC")[142]);

            calibration.SetOutputTypeCommand.Execute("Low");
            Eventually(() => Meter("FAC")[61] == "4");
            calibration.CalibrationModel.CalibrationObservedReading = "4.1";
            calibration.ObservedReadingCommand.Execute(null);
            Eventually(() => calibration.CalibrationModel.LowCalibrationValue == "4.1");
            Assert.Equal("4.1", Meter("FAC")[143]);
            Assert.True(calibration.CalibrationModel.IsChanged);

            calibration.CalibrationActivateCommand.Execute(null);
            Eventually(() => Toasted("Output Calibration has been saved."));
            Assert.Equal("1", Meter("FAC")[144]);
        }

        [Fact]
        public void NominalVoltageFollowsTheOutputScale()
        {
            // With index 42 at "3", type 0 forces its nominal outputs at index 41 instead, 2 for
            // Low and 10 for High.
            Meter("FAC")[42] = "3";
            var calibration = OpenCalibration(Connect("FAC"));
            Pick(calibration, 0);

            calibration.SetOutputTypeCommand.Execute("Low");
            Eventually(() => Meter("FAC")[41] == "2");
            calibration.SetOutputTypeCommand.Execute("High");
            Eventually(() => Meter("FAC")[41] == "10");
        }
    }
}
