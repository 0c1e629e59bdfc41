using System;
using System.Windows.Input;
using GalreVo.Models;

namespace GalreVo.ViewModels
{
    public class LinearizerDataViewModel : BaseViewModel
    {
        public IDisposable TXNotificationSubscription;

        public LinearizerDataViewModel(LinearizerDataModel linearizerDataModel, ScanResultViewModel scanResultViewModel)
        {
            LinearizerDataModel = linearizerDataModel;
            DeviceName = scanResultViewModel.LocalName;
        }

        public LinearizerDataModel LinearizerDataModel { get; set; }

        public string DeviceName { get; set; }

        public double PageBackgroundOpacity { get; private set; } = 1;

        public bool IsPageEnable { get; private set; } = true;

        public string BusyText { get; private set; }

        public string FrequencyValue { get; set; }

        public string KFactorValue { get; set; }

        public ICommand TapCommandBackPageNavigation { get; }

        public ICommand TapCommand { get; }

        public ICommand LinearizerToggleSwitchCommand { get; }

        public ICommand LinearizerAddCommand { get; }

        public ICommand LinearizerDeleteCommand { get; }

        public ICommand LinearizerSetCommand { get; }

        public ICommand AddCommand { get; }

        public ICommand CancelCommand { get; }
    }
}
