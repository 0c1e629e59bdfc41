/*
 * Models the output settings of two channels for data binding, and each property raises a
 * ReactiveUI change notification when its value changes. Each channel's output type is stored as a
 * numeric string. The selected-item properties convert that string to a number and look it up in
 * option lists read from ConfigurationManager, and writing a selected item writes its key back
 * into the string. The output type and forced output setters compare old and new values and set
 * IsChanged plus a per-field flag, so a caller can tell which fields were edited after the first
 * value arrived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalreVo.Manager;
using GalreVo.ViewModels;

using ReactiveUI;

using Xamarin.Forms;

namespace GalreVo.Models
{
    public class OutputSettingsModel : BaseViewModel
    {
        #region Private Declarations
        private string powerSource;
        private bool isPowerSourceDC;
        private bool isVisible;
        private bool isChanged;
        private bool isRT50Device;
        private KeyValuePair<int, string> selectedChannelAOutputTypeValue;
        private KeyValuePair<int, string> selectedChannelBOutputTypeValue;
        private string channelAOutputType;
        private string channelBOutputType;
        private string forcedOutputChannelA;
        private string forcedOutputChannelB;
        private bool isChannelAOutputType;
        private bool isChannelBOutputType;
        private bool isForcedOutputChannelA;
        private bool isForcedOutputChannelB;
        private string forcedOutputChannelAActual;
        private string forcedOutputChannelBActual;
        #endregion

        #region Public Declarations
        #region Power Source
        public string PowerSource { get => powerSource; set => this.RaiseAndSetIfChanged(ref powerSource, value, nameof(PowerSource)); }
        #endregion

        #region DC
        public bool IsPowerSourceDC { get => isPowerSourceDC; set => this.RaiseAndSetIfChanged(ref isPowerSourceDC, value, nameof(IsPowerSourceDC)); }

        #endregion

        #region IsVisible
        public bool IsVisible { get => isVisible; set => this.RaiseAndSetIfChanged(ref isVisible, value, nameof(IsVisible)); }

        #endregion

        #region IsChanged
        public bool IsChanged { get => isChanged; set => this.RaiseAndSetIfChanged(ref isChanged, value, nameof(IsChanged)); }

        #endregion

        #region Is RT50 Device
        public bool IsRT50Device { get => isRT50Device; set => this.RaiseAndSetIfChanged(ref isRT50Device, value, nameof(IsRT50Device)); }

        #endregion

        #region Channel A Output Type
        /// <summary>
        /// Builds a new list on each read from ConfigurationManager.GetChannelOutputType: the first
        /// two options for an RT50 device, otherwise the first four. Because the list is computed,
        /// a view sees the new length only when it re-reads the property after IsRT50Device
        /// changes.
        /// </summary>
        public object ChannelAOutputTypeValue => IsRT50Device ? ConfigurationManager.GetChannelOutputType().Take(2).ToList() : ConfigurationManager.GetChannelOutputType().Take(4).ToList();
        #endregion

        #region Channel B Output Type
        /// <summary>
        /// Channel B gets every option after the first four, so its choices do not overlap channel
        /// A's.
        /// </summary>
        public object ChannelBOutputTypeValue => ConfigurationManager.GetChannelOutputType().Skip(4).ToList();
        #endregion

        #region SelectedChannel A Output Type
        public KeyValuePair<int, string> SelectedChannelAOutputTypeValue
        {
            get
            {
                // The getter ignores the backing field and derives the item from
                // ChannelAOutputType; Convert.ToInt32 turns a null string into 0 and throws
                // FormatException on non-numeric text.
                int outputType = Convert.ToInt32(ChannelAOutputType);

                // The as cast yields the list only when the options are KeyValuePair<int, string>
                // items; a key absent from the list, such as one beyond the first two on an RT50
                // device, gives the default pair with key 0 and a null value.
                return GetEnumValue(outputType, ChannelAOutputTypeValue as List<KeyValuePair<int, string>>);
            }
            set
            {
                // The key is written first so the change flags are set through ChannelAOutputType.
                // For example, picking the pair with key 3 stores "3", and the getter later
                // converts it back and finds that pair; the backing field only decides whether to
                // notify.
                ChannelAOutputType = value.Key.ToString();
                this.RaiseAndSetIfChanged(ref selectedChannelAOutputTypeValue, value, nameof(SelectedChannelAOutputTypeValue));
            }
        }
        #endregion

        #region Selected Channel B Output Type
        public KeyValuePair<int, string> SelectedChannelBOutputTypeValue
        {
            get
            {
                int outputType = Convert.ToInt32(ChannelBOutputType);

                return GetEnumValue(outputType, ChannelBOutputTypeValue as List<KeyValuePair<int, string>>);
            }
            set
            {
                ChannelBOutputType = value.Key.ToString();
                this.RaiseAndSetIfChanged(ref selectedChannelBOutputTypeValue, value, nameof(SelectedChannelBOutputTypeValue));
            }
        }
        #endregion

        private KeyValuePair<int, string> GetEnumValue(int outputType, List<KeyValuePair<int, string>> collection)
        {
            // Returns the first pair whose key matches, or the default pair when none does; a null
            // collection makes Where throw.
            return collection.Where((item) => item.Key == outputType).FirstOrDefault();
        }

        #region Channel A Setting OutputType
        public string ChannelAOutputType
        {
            get => channelAOutputType;
            set
            {
                // The flag is cleared on every write, so it reflects only the latest assignment:
                // changing "1" to "2" sets it, and writing "2" again clears it while IsChanged
                // stays true.
                IsChannelAOutputType = false;
                // The null check skips the first assignment, so the first value a channel receives
                // does not count as an edit.
                if(channelAOutputType != null && channelAOutputType != value)
                {
                    IsChanged = true;
                    IsChannelAOutputType = true;
                }
                this.RaiseAndSetIfChanged(ref channelAOutputType, value, nameof(ChannelAOutputType));
            }
        }
        #endregion

        #region Channel B Setting OutputType
        public string ChannelBOutputType
        {
            get => channelBOutputType;
            set
            {
                // Same rule as channel A: cleared on each write, set only when a non-null earlier
                // value differs.
                IsChannelBOutputType = false;
                if (channelBOutputType != null && channelBOutputType != value)
                {
                    IsChanged = true;
                    IsChannelBOutputType = true;
                }
                this.RaiseAndSetIfChanged(ref channelBOutputType, value, nameof(ChannelBOutputType));
            }
        }
        #endregion

        #region Forced Output Channel A
        public string ForcedOutputChannelA
        {
            get => forcedOutputChannelA;
            set
            {
                // Unlike the output type setters, this setter never clears IsForcedOutputChannelA,
                // so once a non-null value is replaced the flag stays true until something sets it
                // false.
                if(forcedOutputChannelA != null && forcedOutputChannelA != value)
                {
                    IsChanged = true;
                    IsForcedOutputChannelA = true;
                }
                this.RaiseAndSetIfChanged(ref forcedOutputChannelA, value, nameof(ForcedOutputChannelA));
            }
        }
        #endregion

        #region Forced Output Channel B
        public string ForcedOutputChannelB
        {
            get => forcedOutputChannelB;
            set
            {
                // Same as channel A: the first assignment is not flagged, and this setter never
                // clears the flag once it is set.
                if(forcedOutputChannelB != null && forcedOutputChannelB != value)
                {
                    IsChanged = true;
                    IsForcedOutputChannelB = true;
                }
                this.RaiseAndSetIfChanged(ref forcedOutputChannelB, value, nameof(ForcedOutputChannelB));
            }
        }
        #endregion

        #region Is Channel A Output Type
        public bool IsChannelAOutputType { get => isChannelAOutputType; set => this.RaiseAndSetIfChanged(ref isChannelAOutputType, value, nameof(IsChannelAOutputType)); }
        #endregion

        #region Is Channel B Output Type
        public bool IsChannelBOutputType { get => isChannelBOutputType; set => this.RaiseAndSetIfChanged(ref isChannelBOutputType, value, nameof(IsChannelBOutputType)); }
        #endregion

        #region Is Forced Output Channel A
        public bool IsForcedOutputChannelA { get => isForcedOutputChannelA; set => this.RaiseAndSetIfChanged(ref isForcedOutputChannelA, value, nameof(IsForcedOutputChannelA)); }
        #endregion

        #region Is Forced Output Channel B
        public bool IsForcedOutputChannelB { get => isForcedOutputChannelB; set => this.RaiseAndSetIfChanged(ref isForcedOutputChannelB, value, nameof(IsForcedOutputChannelB)); }
        #endregion

        #region Forced Output Channel A Actual
        public string ForcedOutputChannelAActual { get => forcedOutputChannelAActual; set => this.RaiseAndSetIfChanged(ref forcedOutputChannelAActual, value, nameof(ForcedOutputChannelAActual)); }
        #endregion

        #region Forced Output Channel B Actual
        public string ForcedOutputChannelBActual { get => forcedOutputChannelBActual; set => this.RaiseAndSetIfChanged(ref forcedOutputChannelBActual, value, nameof(ForcedOutputChannelBActual)); }
        #endregion

        #endregion
    }
}
