/*
 * Reads the serial ports of one specific USB device through a WMI query over Plug and Play
 * entities, and reads and writes two settings, the destination path and the COM port, in the
 * executable's appSettings. Each setter writes the config file. If saving throws, the value is
 * kept in a static fallback that the getter prefers over the config from then on. Getters return
 * an empty string when nothing is stored.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Management;

namespace CML18_LogExtraction
{
    internal class SystemInformation
    {
        #region public functions to read system information

        /// <summary>
        /// Each read runs a fresh WMI query over all PnP entities. It returns names such as COM3
        /// only for devices whose ID carries VID 174A and PID 3003, matched case-insensitively, and
        /// an empty list if there are none.
        /// </summary>
        public static List<string> SystemComPorts
        {
            get
            {
                var detectedComPorts = new List<string>();

                using var searcher =
                    new ManagementObjectSearcher(
                        "root\\CIMV2",
                        "SELECT * FROM Win32_PnPEntity");
                using var queryResult = searcher.Get();

                foreach (ManagementObject queryObj in queryResult) {
                    using var managementObject = queryObj; // released when this pass of the loop ends
                    if (queryObj["Caption"] == null) continue;

                    var caption = queryObj["Caption"].ToString();
                    if (!caption.Contains("(COM")) continue;

                    // Example: the caption "USB Serial Port (COM3)" gives "COM3)" after the index
                    // of "(COM" plus one, and TrimEnd removes the bracket, leaving "COM3".
                    var comPort = caption.Substring(caption.IndexOf("(COM") + 1).TrimEnd(')');

                    var deviceId = queryObj["deviceid"].ToString();

                    var vidStartPos = deviceId.IndexOf("VID_");
                    var pidStartPos = deviceId.IndexOf("PID_");
                    // Devices whose ID lacks either marker are skipped.
                    if (vidStartPos == -1 || pidStartPos == -1) continue;

                    // Takes the four characters after each marker, e.g.
                    // "USB\VID_174A&PID_3003\..." gives 174A and 3003.
                    var vid = deviceId.Substring(vidStartPos + "VID_".Length, 4);

                    var pid = deviceId.Substring(pidStartPos + "PID_".Length, 4);

                    if (pid.ToUpper() != "3003" || vid.ToUpper() != "174A") continue;
                    detectedComPorts.Add(comPort);

                }

                return detectedComPorts;
            }
        }
        #endregion

        private static string _destinationPathForReadOnly = null;
        public static string DestinationPath {
            get {
                var appSettings = ConfigurationManager.AppSettings;
                // The fallback is only set after a failed save, and then it wins over the config
                // file.
                var result = _destinationPathForReadOnly ?? (appSettings["destinationPath"] ?? "");

                return result;
            }
            set {
                var configFile = ConfigurationManager
                    .OpenExeConfiguration(ConfigurationUserLevel.None);
                var settings = configFile.AppSettings.Settings;
                if (settings["destinationPath"] == null) {
                    settings.Add("destinationPath", value);
                } else {
                    settings["destinationPath"].Value = value;
                }

                try {
                    // RefreshSection makes the next ConfigurationManager.AppSettings read load the
                    // saved value instead of the cached section.
                    configFile.Save(ConfigurationSaveMode.Modified);
                    ConfigurationManager
                        .RefreshSection(configFile.AppSettings.SectionInformation.Name);
                    
                }
                catch (Exception)
                {
                    // When saving fails, the value is kept in memory for the rest of the process's
                    // lifetime.
                    _destinationPathForReadOnly = value;
                }
            }
        }

        private static string _comPortForReadOnly = null;
        /// <summary>
        /// Same scheme as DestinationPath, using the key comPort.
        /// </summary>
        public static string ComPort
        {
            get
            {
                var appSettings = ConfigurationManager.AppSettings;
                var result = _comPortForReadOnly ?? (appSettings["comPort"] ?? "");

                return result;
            }
            set
            {
                var configFile = ConfigurationManager
                    .OpenExeConfiguration(ConfigurationUserLevel.None);
                var settings = configFile.AppSettings.Settings;
                if (settings["comPort"] == null)
                {
                    settings.Add("comPort", value);
                }
                else
                {
                    settings["comPort"].Value = value;
                }

                try {
                    configFile.Save(ConfigurationSaveMode.Modified);
                    ConfigurationManager
                        .RefreshSection(configFile.AppSettings.SectionInformation.Name);
                    
                }
                catch (Exception)
                {
                    _comPortForReadOnly = value;
                }
            }
        }
    }
}
