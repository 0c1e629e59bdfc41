/*
 * Holds one device log entry (index, timestamp text and totals) plus the raw log lines and data
 * returned by the device. Each is a property that notifies bound views on assignment.
 */
using GalreVo.ViewModels;
using System;
using System.Collections.Generic;

namespace GalreVo.Models
{
    public class DeviceLogModel:BaseViewModel
    {
        string index;
        string dateTime;
        string total;
        string grandTotal;
        bool isRT50Device;
        List<string> deviceLogList;
        string deviceLogData;

        /// <summary>
        /// Represents whethere the connected device is an RT50 device or not
        /// </summary>
        public bool IsRT50Device
        {
            get => isRT50Device;
            set => RaiseAndSetIfChanged(ref isRT50Device, value);
        }

        public string Index
        {
            get => index;
            set => RaiseAndSetIfChanged(ref index, value);
        }

        /// <summary>
        /// Stored as text rather than as a System.DateTime, so any parsing is left to whoever fills
        /// it.
        /// </summary>
        public string DateTime
        {
            get => dateTime;
            set => RaiseAndSetIfChanged(ref dateTime, value);
        }

        public string Total
        {
            get => total;
            set => RaiseAndSetIfChanged(ref total, value);
        }

        public string GrandTotal
        {
            get => grandTotal;
            set => RaiseAndSetIfChanged(ref grandTotal, value);
        }

        /// <summary>
        /// Device log returned by the device 
        /// </summary>
        public List<string> DeviceLogList
        {
            // Only replacing the list raises a notification. Adding or removing lines in place
            // does not.
            get => deviceLogList;
            set => RaiseAndSetIfChanged(ref deviceLogList, value);
        }

        public string DeviceLogData
        {
            get => deviceLogData;
            set => RaiseAndSetIfChanged(ref deviceLogData, value);
        }
    }
}
