/*
 * Exercises the linearizer table screen of an FAC meter: opening reads the enabled flag and the
 * rows, and add, delete, edit and set change the list and what the meter holds. Open keeps one
 * connection per test, so a test can leave the screen and open it again to see what was read back.
 * Rows flattens each row to "index:frequency:k-factor" so that whole tables compare as string
 * arrays. IsChanged is checked after edits, and a successful set clears it.
 */
using System.Linq;
using GalreVo.ViewModels;
using Rg.Plugins.Popup.Services;
using Xunit;

namespace GalreVo.Tests
{
    public class LinearizerTests : AppTest
    {
        /// <summary>
        /// Filled on the first Open and reused by later ones; xUnit makes a new instance for each
        /// test, so every test starts with null here.
        /// </summary>
        private DeviceDataViewModel data;

        private LinearizerDataViewModel Open()
        {
            data = data ?? Connect("FAC");
            Menu(data.TapCommand, "LinearizerVisibility");
            var table = Modal<LinearizerDataViewModel>();
            // Waits for the list and for IsBusy to turn false, so row assertions see the whole
            // read.
            Eventually(() => table.LinearizerDataModel.LinearizerTableDataList != null && !table.IsBusy);
            return table;
        }

        private static string[] Rows(LinearizerDataViewModel table) =>
            table.LinearizerDataModel.LinearizerTableDataList.Select(r => $"{r.Index}:{r.LTFrequency}:{r.LTKFactor}").ToArray();

        [Fact]
        public void OpenListsTheFlagAndTheRows()
        {
            // Index 120 holds the table's enabled flag; "1" makes the switch come up on, and
            // turning it on writes "1" back.
            Meter("FAC")[120] = "1";
            var table = Open();

            Assert.True(table.LinearizerDataModel.LinearizerTableEnabled);
            // The default table has three rows, numbered from 1.
            Assert.Equal(new[] { "1:10:98.5", "2:50:99.2", "3:100:100.4" }, Rows(table));
            Assert.False(table.LinearizerDataModel.IsChanged);
        }

        [Fact]
        public void SwitchTurnsTheTableOn()
        {
            var table = Open();

            table.LinearizerDataModel.LinearizerTableEnabled = true;
            table.LinearizerToggleSwitchCommand.Execute(null);
            Assert.True(table.LinearizerDataModel.IsChanged);
            table.LinearizerSetCommand.Execute(null);

            Eventually(() => Toasted("Linearizer Table has been saved."));
            Assert.Equal("1", Meter("FAC")[120]);
        }

        [Fact]
        public void AddAppendsTheTypedRowAndCancelClosesThePopup()
        {
            var table = Open();

            table.LinearizerAddCommand.Execute(null);
            // The add command opens exactly one popup; cancelling closes it without adding a row,
            // so the count stays 3.
            Assert.Single(PopupNavigation.Instance.PopupStack);
            table.CancelCommand.Execute(null);
            Assert.Empty(PopupNavigation.Instance.PopupStack);
            Assert.Equal(3, table.LinearizerDataModel.LinearizerTableDataList.Count);

            table.LinearizerAddCommand.Execute(null);
            table.FrequencyValue = "150";
            table.KFactorValue = "101.1";
            table.AddCommand.Execute(null);

            Assert.Empty(PopupNavigation.Instance.PopupStack);
            // The typed row is appended as number 4, after the three rows already there.
            Assert.Equal("4:150:101.1", Rows(table)[3]);
            Assert.True(table.LinearizerDataModel.IsChanged);
        }

        [Fact]
        public void DeleteRemovesTickedRowsAndRenumbersTheRest()
        {
            var table = Open();

            table.LinearizerDataModel.LinearizerTableDataList[0].SelectedRow = true;
            table.LinearizerDeleteCommand.Execute(null);

            // Deleting the ticked first row renumbers the rest from 1, so frequencies 50 and 100
            // become rows 1 and 2.
            Assert.Equal(new[] { "1:50:99.2", "2:100:100.4" }, Rows(table));
            Assert.True(table.LinearizerDataModel.IsChanged);
        }

        [Fact]
        public void EditingARowFlagsItAndEnablesSet()
        {
            var table = Open();

            var row = table.LinearizerDataModel.LinearizerTableDataList[1];
            row.LTKFactor = "99.9";

            // Changing a single field marks both the row and the table as changed.
            Assert.True(row.IsIndexChanged);
            Assert.True(table.LinearizerDataModel.IsChanged);
        }

        [Fact]
        public void SetWritesChangedRowsClearsRemovedOnesAndReadsBack()
        {
            var table = Open();
            table.LinearizerDataModel.LinearizerTableDataList[2].SelectedRow = true;
            table.LinearizerDeleteCommand.Execute(null);
            table.LinearizerDataModel.LinearizerTableDataList[0].LTFrequency = "12";

            table.LinearizerSetCommand.Execute(null);

            Eventually(() => Toasted("Linearizer Table has been saved."));
            // TableRow gives frequency then k-factor: the edited row holds 12 with its old
            // k-factor, and the deleted third slot is written as zeros.
            Assert.Equal(new[] { "12", "98.5" }, Meter("FAC").TableRow(0));
            Assert.Equal(new[] { "0", "0" }, Meter("FAC").TableRow(2));
            Assert.False(table.LinearizerDataModel.IsChanged);

            table.TapCommandBackPageNavigation.Execute(null);
            // Back navigation closes the screen; opening again reads the meter anew and shows the
            // two remaining rows.
            Assert.Equal(new[] { "1:12:98.5", "2:50:99.2" }, Rows(Open()));
        }

        [Fact]
        public void ARowTypedWithANonNumberIsRefused()
        {
            var table = Open();

            table.LinearizerAddCommand.Execute(null);
            table.FrequencyValue = "12a";
            table.KFactorValue = "100";
            table.AddCommand.Execute(null);
            // The alert is dismissed with false; the typed row is not added, so the count stays 3.
            AlertTitled("Invalid Value").Answer(false);
            Assert.Equal(3, table.LinearizerDataModel.LinearizerTableDataList.Count);
            table.CancelCommand.Execute(null);

            table.LinearizerDataModel.LinearizerTableDataList[0].LTKFactor = "x";
            table.LinearizerSetCommand.Execute(null);
            AlertTitled("Invalid Value").Answer(false);
            // The set is refused as well, and the meter's first row keeps its old values.
            Assert.Equal(new[] { "10", "98.5" }, Meter("FAC").TableRow(0));
        }
    }
}
