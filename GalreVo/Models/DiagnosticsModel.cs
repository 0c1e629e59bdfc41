using GalreVo.ViewModels;

namespace GalreVo.Models
{
    public class DiagnosticsModel:BaseViewModel
    {
        string rawFrequency;
        string rawFrequencyUnit;

        /// <summary>
        /// Equals to true if data polling is in progress and false otherwise
        /// </summary>
        public bool IsDataPolling { get; internal set; }

        /// <summary>
        /// The frequency value and its unit are separate strings; nothing here keeps them in step.
        /// </summary>
        public string RawFrequency 
        {
            get => rawFrequency;
            set => RaiseAndSetIfChanged(ref rawFrequency, value);
        }

        public string RawFrequencyUnit
        {
            get => rawFrequencyUnit;
            set => RaiseAndSetIfChanged(ref rawFrequencyUnit, value);
        }
    }
}
