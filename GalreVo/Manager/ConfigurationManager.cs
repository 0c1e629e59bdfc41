/*
 * Copies device log rows to the clipboard as CSV and exposes enum description lists for the
 * settings pickers. Each Get method returns DataConversionHelper.GetAll for one enum, so only
 * members with a description appear.
 */
using System;
using System.Collections.Generic;
using GalreVo.Constants;
using GalreVo.Helper;
using GalreVo.Models;
using Xamarin.Forms;

namespace GalreVo.Manager
{
    public class ConfigurationManager
    {
        internal static void CopyDeviceLog(List<DeviceLogModel> deviceLogData)
        {
            // A null or empty list returns without touching the clipboard or showing the alert.
            if (deviceLogData == null || deviceLogData.Count == 0)
            {
                return;
            }

            var fileContents = new System.Text.StringBuilder();
            fileContents.AppendLine("Date,Total (gal),Grand Total (gal)");
            
            foreach (var log in deviceLogData)
            {
                // Fields are joined with commas and no quoting, using each value's default
                // ToString form.
                fileContents.AppendLine(log.DateTime + "," + log.Total + "," + log.GrandTotal);
            }

            // Copy the text
            Plugin.Clipboard.CrossClipboard.Current.SetText(fileContents.ToString());
            // The alert's task is not awaited, so the method returns before the user dismisses it.
            Application.Current.MainPage.DisplayAlert("Device Log Copied", "Device log copied and ready to paste", "Ok");
        }

        internal static IDictionary<int, string> GetUnits()
        {
            return DataConversionHelper.GetAll<VolumeBaseType>();
        }

        internal static IDictionary<int, string> GetOutputType()
        {
            return DataConversionHelper.GetAll<OutputType>();
        }

        internal static IDictionary<int, string> GetChannelOutputType()
        {
            return DataConversionHelper.GetAll<OutputScale>();
        }

        internal static IDictionary<int, string> GetFilterSensitivityType()
        {
            return DataConversionHelper.GetAll<FilterSensitivityType>();
        }

        internal static IDictionary<int, string> GetTimeBaseType()
        {
            return DataConversionHelper.GetAll<TimeBaseType>();
        }

        /// <summary>
        /// Only the exact "\r\n" pair is removed. A lone "\n", a lone "\r" and spaces remain.
        /// </summary>
        private static string RemoveSpaceAndNewLineCharacter(string value)
        {
            return value.Replace("\r\n", string.Empty);
        }
    }
}
