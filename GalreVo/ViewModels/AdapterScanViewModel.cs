/*
 * Backs the landing page: it tracks the phone's Bluetooth adapter state, lets the user toggle it,
 * navigates to device scanning, opens social pages, and sends a contact message. A 500 ms timer
 * polls the adapter and updates AdapterStatus and IsBluetoothOn. ToggleSwitchCommand reads the
 * isMobileBluetoothTimerEvent flag that the timer sets, so a tick that saw an outside change does
 * not also trigger a write back to the adapter. The mail path reads the four form properties,
 * checks connectivity and validation first, and then sends on a background thread. The
 * get-in-touch and close commands switch the layout sizes between two fixed sets.
 */
using GalreVo.Helper;
using GalreVo.Interface;
using GalreVo.Models;
using GalreVo.Views;
using Plugin.BluetoothLE;
using Plugin.Connectivity;
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using Xamarin.Forms;
using Acr.UserDialogs;
using Device = Xamarin.Forms.Device;

namespace GalreVo.ViewModels
{
    public class AdapterScanViewModel : BaseViewModel
    {
        /// <summary>
        /// Polls the adapter every 500 ms; it is created and started by CheckMobileBluetoothStatus
        /// from the constructor.
        /// </summary>
        private System.Timers.Timer timer;
        public ICommand ScanToggle { get; }
        public ICommand ToggleSwitchCommand { get; }
        public ICommand SendMailCommand { get; set; }
        public ICommand FBPageCommand { get; set; }
        public ICommand YouTubeCommand { get; set; }
        public ICommand LinkedinPageCommand { get; set; }
        public ICommand TwitterPageCommand { get; set; }
        public ICommand AboutAppCommand { get; }
        public ICommand GetInTouchCommand { get; }
        public ICommand CloseEmailSectionCommand { get; }

        /// <summary>
        /// The setter raises a change notification on every assignment, even when the value is the
        /// same.
        /// </summary>
        private string name;
        public string Name
        {
            get { return name; }
            set
            {
                name = value;
                this.RaisePropertyChanged("Name");
            }
        }

        private string emailID;
        public string EmailID
        {
            get { return emailID; }
            set
            {
                this.RaiseAndSetIfChanged(ref emailID, value);
            }
        }

        private string contactDetail;
        public string ContactDetail
        {
            get { return contactDetail; }
            set
            {
                this.RaiseAndSetIfChanged(ref contactDetail, value);
            }
        }

        private string messageText;
        public string MessageText
        {
            get { return messageText; }
            set
            {
                this.RaiseAndSetIfChanged(ref messageText, value);
            }
        }

        /// <summary>
        /// True only for the 500 ms tick in which HandleAdapterStatus saw the adapter change state;
        /// the next tick resets it to false.
        /// </summary>
        private bool isMobileBluetoothTimerEvent;
        private bool adapterStatus;
        public bool AdapterStatus
        {
            get => adapterStatus;
            private set => this.RaiseAndSetIfChanged(ref adapterStatus, value);
        }

        /// <summary>
        /// Set only on the main thread through SetControlsPropertyOnBluetoothToggle, and notifies
        /// on every assignment.
        /// </summary>
        private bool isBluetoothOn;
        public bool IsBluetoothOn
        {
            get => isBluetoothOn;
            set
            {
                isBluetoothOn = value;
                this.RaisePropertyChanged("IsBluetoothOn");
            }
        }

        private bool isSendEmailVisible;
        public bool IsSendEmailVisible
        {
            get { return isSendEmailVisible; }
            set
            {
                this.RaiseAndSetIfChanged(ref isSendEmailVisible, value);
            }
        }


        private int landingPageTextLayoutHeight;
        public int LandingPageTextLayoutHeight
        {
            get { return landingPageTextLayoutHeight; }
            set
            {
                this.RaiseAndSetIfChanged(ref landingPageTextLayoutHeight, value);
            }
        }

        private int fontSizeHeaderLabel;
        public int FontSizeHeaderLabel
        {
            get { return fontSizeHeaderLabel; }
            set
            {
                this.RaiseAndSetIfChanged(ref fontSizeHeaderLabel, value);
            }
        }

        private int fontSizeHeaderLabelText;
        public int FontSizeHeaderLabelText
        {
            get { return fontSizeHeaderLabelText; }
            set
            {
                this.RaiseAndSetIfChanged(ref fontSizeHeaderLabelText, value);
            }
        }

        private int fontSizeHeaderText;
        public int FontSizeHeaderText
        {
            get { return fontSizeHeaderText; }
            set
            {
                this.RaiseAndSetIfChanged(ref fontSizeHeaderText, value);
            }
        }

        private int fontSizeLandingPageText;
        public int FontSizeLandingPageText
        {
            get { return fontSizeLandingPageText; }
            set
            {
                this.RaiseAndSetIfChanged(ref fontSizeLandingPageText, value);
            }
        }

        private bool isSendingMailInprogress;
        public bool IsSendingMailInprogress
        {
            get { return isSendingMailInprogress; }
            set
            {
                this.RaiseAndSetIfChanged(ref isSendingMailInprogress, value);
            }
        }

        public AdapterScanViewModel()
        {
            SendMailCommand = new Command(async () => await ExecuteSendMailCommand());
            FBPageCommand = new Command(() => ExecuteFBPageCommand());
            YouTubeCommand = new Command(() => ExecuteYouTubeCommand());
            LinkedinPageCommand = new Command(() => ExecuteLinkedinPageCommand());
            TwitterPageCommand = new Command(() => ExecuteTwitterPageCommand());

            // Seed from the current adapter state so the first timer tick reports only real
            // changes.
            AdapterStatus = CrossBleAdapter.Current.Status == Plugin.BluetoothLE.AdapterStatus.PoweredOn;
            // These sizes match the closed-email layout that CloseEmailSectionCommand restores.
            FontSizeHeaderLabel = 30;
            FontSizeHeaderLabelText = 36;
            FontSizeHeaderText = 22;
            FontSizeLandingPageText = 18;
            LandingPageTextLayoutHeight = 180;
            AboutAppCommand = ReactiveCommand.Create(() => this.GetAppInfo());

            // Opening the email form shrinks the header text from 22 to 18 and the text area from
            // 180 to 150 to make room for the form.
            GetInTouchCommand = ReactiveCommand.Create(() =>
            {
                FontSizeHeaderText = 18;
                FontSizeLandingPageText = 18;
                LandingPageTextLayoutHeight = 150;
                IsSendEmailVisible = true;
            });

            CloseEmailSectionCommand = ReactiveCommand.Create(() =>
            {
                FontSizeHeaderText = 22;
                FontSizeLandingPageText = 18;
                LandingPageTextLayoutHeight = 180;
                IsSendEmailVisible = false;
            });

            // The command parameter is ignored; it pushes DeviceScanPage without an animation.
            ScanToggle = ReactiveCommand.Create<DeviceScanViewModel>(_ =>
            {
                Application.Current.MainPage.Navigation.PushAsync(new DeviceScanPage(), false);
            });

            CheckMobileBluetoothStatus();

            // Flips the adapter only when the platform allows it, and not during a tick in which
            // the timer has just seen the user change Bluetooth outside the app.
            ToggleSwitchCommand = ReactiveCommand.Create(() =>
            {
                if (CrossBleAdapter.Current.CanControlAdapterState())
                {
                    var isOn = CrossBleAdapter.Current.Status == Plugin.BluetoothLE.AdapterStatus.PoweredOn;
                    if (!isMobileBluetoothTimerEvent)
                    {
                        CrossBleAdapter.Current.SetAdapterState(!isOn);
                    }
                }
            });
            // Sets the initial IsBluetoothOn value on the main thread.
            SetControlsPropertyOnBluetoothToggle();
        }

        private void ExecuteTwitterPageCommand()
        {
            Device.OpenUri(new Uri("https://twitter.com/BrightwaterCompany"));
        }

        private void ExecuteLinkedinPageCommand()
        {
            Device.OpenUri(new Uri("https://www.linkedin.com/company/brightwater-company/"));
        }

        private void ExecuteYouTubeCommand()
        {
            Device.OpenUri(new Uri("https://www.youtube.com/user/BrightwaterCompany"));
        }

        private void ExecuteFBPageCommand()
        {
            Device.OpenUri(new Uri("https://www.facebook.com/brightwatercompany/"));
        }

        /// <summary>
        /// Sends the contact form; IsBusy stops a second tap from starting another send while one
        /// is in flight.
        /// </summary>
        private async Task ExecuteSendMailCommand()
        {
            if (IsBusy) return;

            try
            {
                // Returns before IsBusy is set, so an offline tap does not lock the command.
                if (!CrossConnectivity.Current.IsConnected)
                {
                    UserDialogs.Instance.Toast("Please check internet connection in settings");
                    return;
                }

                var contactInfo = new ContactInfoModel
                {
                    Name = Name,
                    EmailID = EmailID,
                    ContactDetail = ContactDetail,
                    MessageText = MessageText
                };

                if (!ValidateControls(contactInfo)) return;

                IsBusy = true;

                IsSendingMailInprogress = true;

                // Mail.SendMail runs on the thread pool and reports success as a bool; the fields
                // are cleared only when it returns true.
                if (!await Task.Run(() => Mail.SendMail(contactInfo)))
                {
                    UserDialogs.Instance.Toast("Failed");
                }
                else
                {
                    ResetSendEmailFieldsData();
                    UserDialogs.Instance.Toast("Success");
                    contactInfo = new ContactInfoModel();
                }
                IsBusy = false;
                IsSendingMailInprogress = false;
            }
            catch (Exception ex)
            {
                ExceptionHelper.GenerateLog("ExecuteSendMailCommand  - " + ex.ToString(), "Error");
                UserDialogs.Instance.Toast("Failed");
                IsSendingMailInprogress = false;
                IsBusy = false;
            }
            finally
            {
                // Clears IsBusy on every exit path, including the early returns above.
                this.IsBusy = false;
            }
        }

        /// <summary>
        /// Shows an About alert that includes the version name supplied by the platform's
        /// IAppInfoProvider through DependencyService.
        /// </summary>
        private void GetAppInfo()
        {
            IAppInfoProvider appInfoProvider = DependencyService.Get<IAppInfoProvider>();
            Application.Current.MainPage.DisplayAlert("Brightwater Mobile Toolkit", $"Copyright©\u00A02018 - 2019 Brightwater, Inc.\nVersion: {appInfoProvider.VersionName}", "Close");
        }

        /// <summary>
        /// Checks the fields in order (name, email present, email format, contact detail, message)
        /// and stops at the first failure, so the user sees one alert at a time. For example, Name
        /// "A" and EmailID "x" pass the first two checks, then fail the format check and show
        /// "Invalid Email".
        /// </summary>
        private bool ValidateControls(ContactInfoModel contactInfo)
        {
            if (!IsFieldEmptyOrNull(contactInfo.Name, "name"))
            {
                return false;
            }
            else if (!IsFieldEmptyOrNull(contactInfo.EmailID, "email"))
            {
                return false;
            }
            else if (!IsValidEmail(contactInfo.EmailID))
            {
                Application.Current.MainPage.DisplayAlert("Invalid Email", "Please enter valid email", "Ok");
                return false;
            }
            else if (!IsFieldEmptyOrNull(contactInfo.ContactDetail, "contact detail"))
            {
                return false;
            }
            else if (!IsFieldEmptyOrNull(contactInfo.MessageText, "message"))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Despite its name, it returns true when the value is present; for null or empty it shows
        /// an alert that names the field and returns false.
        /// </summary>
        private bool IsFieldEmptyOrNull(string fieldValue, string fieldName)
        {
            if (string.IsNullOrEmpty(fieldValue))
            {
                Application.Current.MainPage.DisplayAlert("Empty Field", $"Please enter valid {fieldName}", "Ok");
                return false;
            }
            return true;
        }

        private bool IsValidEmail(string emailID)
        {
            return Regex.IsMatch(emailID, @"^(?(\"")(\"".+?(?<!\\)\""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$",
                    RegexOptions.IgnoreCase);
        }

        private void SetControlsPropertyOnBluetoothToggle()
        {
            // Timer callbacks run off the UI thread, so the bound property is set through the
            // main-thread dispatcher.
            Device.BeginInvokeOnMainThread(() => IsBluetoothOn = CrossBleAdapter.Current.Status == Plugin.BluetoothLE.AdapterStatus.PoweredOn);
        }

        private void CheckMobileBluetoothStatus()
        {
            timer = new System.Timers.Timer(500);
            timer.Enabled = true;
            timer.Elapsed += HandleAdapterStatus;
            timer.Start();
        }

        /// <summary>
        /// Example: if the adapter is PoweredOn while AdapterStatus is false, the flag becomes true
        /// and AdapterStatus becomes true; on the next tick with no change, the flag returns to
        /// false.
        /// </summary>
        private void HandleAdapterStatus(System.Object source, ElapsedEventArgs e)
        {
            // Clear the flag first so it stays true only for a tick that actually saw a change.
            isMobileBluetoothTimerEvent = false;
            if (CrossBleAdapter.Current.Status != Plugin.BluetoothLE.AdapterStatus.PoweredOn && AdapterStatus)
            {
                isMobileBluetoothTimerEvent = true;
                AdapterStatus = false;
            }
            else if (CrossBleAdapter.Current.Status == Plugin.BluetoothLE.AdapterStatus.PoweredOn && !AdapterStatus)
            {
                isMobileBluetoothTimerEvent = true;
                AdapterStatus = true;
            }
            SetControlsPropertyOnBluetoothToggle();
        }

        /// <summary>
        /// Called after a successful send so the form is empty for the next message.
        /// </summary>
        private void ResetSendEmailFieldsData()
        {
            Name = string.Empty;
            EmailID = string.Empty;
            ContactDetail = string.Empty;
            MessageText = string.Empty;
        }
    }
}
