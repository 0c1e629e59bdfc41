/*
 * Holds four text values about one device: serial number, manufacturer data, local name and MAC
 * ID. All four setters are private, so only code inside this class can change a value. Each change
 * raises a ReactiveUI property-changed notification for bound views.
 */
using GalreVo.ViewModels;

using ReactiveUI;

namespace GalreVo.Models
{
    public class ScanResultModel : BaseViewModel
    {
        #region Private Declarations

        private string serialNumber;
        private string manufacturerData;
        private string localDeviceName;
        private string mACID;
        #endregion

        #region Public Declarations
        #region Serial Number
        public string SerialNumber
        {
            get { return serialNumber; }
            private set
            {
                // RaiseAndSetIfChanged writes the field and notifies only when the new value
                // differs, so assigning the same value again raises nothing.
                this.RaiseAndSetIfChanged(ref serialNumber, value, nameof(SerialNumber));
            }
        }
        #endregion

        #region ManufracturerData
        public string ManufacturerData
        {
            get { return manufacturerData; }
            private set
            {
                 this.RaiseAndSetIfChanged(ref manufacturerData, value, nameof(ManufacturerData));
            }
        }
        #endregion

        #region Local device name
        public string LocalDeviceName
        {
            get { return localDeviceName; }
            private set
            {
                 this.RaiseAndSetIfChanged(ref localDeviceName, value, nameof(LocalDeviceName));
            }
        }
        #endregion

        #region MAC ID
        public string MACID
        {
            get { return mACID; }
            private set
            {
                this.RaiseAndSetIfChanged(ref mACID, value, nameof(MACID));
            }
        }
        #endregion
        #endregion
    }
}
