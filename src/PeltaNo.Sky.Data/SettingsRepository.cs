/*
 * Keeps the application's settings in a Settings.json file under the folder passed to the
 * constructor, as indented JSON written with Newtonsoft.Json. Load always replaces the held
 * Settings with a new object and then copies each field from the file, if there is one, decrypting
 * the two passwords. Save copies the held object into a new Settings, encrypting the passwords,
 * and writes it out, so the object held in memory keeps plain-text passwords. Passwords are
 * protected with Windows DPAPI for the current user, so only that Windows account can read them
 * back. The Settings getter throws until Load has run, and Save does nothing before then.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using PeltaNo.Sky.Domain.Services;
using PeltaNo.Sky.Domain.ValueTypes;
using Newtonsoft.Json;

namespace PeltaNo.Sky.Data
{
    public class SettingsRepository : ISettingsRepository
    {
        /// <summary>
        /// Only builds the path; the file is not touched until Load or Save.
        /// </summary>
        public SettingsRepository(string appDataRootFolder)
        {
            filename = Path.Combine(appDataRootFolder, "Settings.json");
        }

        /// <summary>
        /// Turns the string into UTF-16 bytes, protects them with DPAPI and returns Base64 text; a
        /// null or empty input, or a CryptographicException, yields null, so that field is written
        /// as null and Save still goes on.
        /// </summary>
        private static string EncryptString(string s)
        {
            if (string.IsNullOrEmpty(s))
                return null;
            
            var data = Encoding.Unicode.GetBytes(s);
            try
            {
                // Null means no extra entropy, so the same call with the same user scope is enough
                // to unprotect.
                data = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException e)
            {
                return null;
            }
            
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Reverses EncryptString: Base64 to bytes, DPAPI unprotect, then UTF-16 decode; null or
        /// empty input, or a CryptographicException such as a file written under another Windows
        /// account, yields null.
        /// </summary>
        private static string DecryptString(string s)
        {
            if (string.IsNullOrEmpty(s))
                return null;

            // This is outside the try, so text that is not valid Base64 throws FormatException,
            // which Load wraps in a SettingsException.
            var data = Convert.FromBase64String(s);
            try
            {
                data = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException e)
            {
                return null;
            }
            
            return Encoding.Unicode.GetString(data);
        }

        /// <summary>
        /// With no file present the new Settings keeps its defaults, which still lets the Settings
        /// getter work. Any read, parse or decrypt failure is rethrown as SettingsException, and
        /// the fields copied before the failure stay in the held object.
        /// </summary>
        public void Load()
        {
            settings = new Settings();

            if (File.Exists(filename))
            {
                try
                {
                    // A file whose content is the JSON literal null deserializes to null, and the
                    // next line then throws, which ends in SettingsException.
                    var loadedSettings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(filename));
                    settings.UserName = loadedSettings.UserName;                
                    settings.Password = DecryptString(loadedSettings.Password);                
                    settings.Server = loadedSettings.Server;                
                    settings.GuestName = loadedSettings.GuestName;                
                    settings.GuestDialString = loadedSettings.GuestDialString;
                    settings.LoginAutomatically = loadedSettings.LoginAutomatically;
                    // Automatic login forces the registered-user choice, whatever selection was
                    // stored.
                    if (settings.LoginAutomatically)
                    {
                        settings.RegisteredUserSelected = true;
                        settings.GuestUserSelected = false;
                    }
                    else
                    {
                        settings.RegisteredUserSelected = loadedSettings.RegisteredUserSelected;
                        settings.GuestUserSelected = loadedSettings.GuestUserSelected;
                    }
                    settings.VideoCaptureDeviceId = loadedSettings.VideoCaptureDeviceId;
                    settings.AudioCaptureDeviceId = loadedSettings.AudioCaptureDeviceId;
                    settings.AudioPlaybackDeviceId = loadedSettings.AudioPlaybackDeviceId;
                    settings.AudioCaptureDeviceVolume = loadedSettings.AudioCaptureDeviceVolume;
                    settings.SuppressVideoDriverWarning = loadedSettings.SuppressVideoDriverWarning;
                    settings.ProxySettings = loadedSettings.ProxySettings;
                    // A stored UseWebProxySettings of true is turned into ProxySettings.Manual,
                    // taking precedence over the stored ProxySettings value.
                    if (loadedSettings.UseWebProxySettings)
                        settings.ProxySettings = ProxySettings.Manual;
                    else
                        settings.ProxySettings = loadedSettings.ProxySettings;
                    settings.WebProxyUserName = loadedSettings.WebProxyUserName;
                    settings.WebProxyPassword = DecryptString(loadedSettings.WebProxyPassword);
                    settings.WebProxyHost = loadedSettings.WebProxyHost;
                    settings.WebProxyPort = loadedSettings.WebProxyPort;
                    settings.StartupOnLogin = loadedSettings.StartupOnLogin;
                    settings.CollectUsageData = loadedSettings.CollectUsageData;
                    settings.FirstLogin = loadedSettings.FirstLogin;
                    settings.RemotePresentationInSeparateWindow = loadedSettings.RemotePresentationInSeparateWindow;
                    settings.RemotePresentationWindowRect = loadedSettings.RemotePresentationWindowRect;
                    settings.ClosingMinimizesInstead = loadedSettings.ClosingMinimizesInstead;
                    settings.TooltipOnMinimizedInsteadOfClosed = loadedSettings.TooltipOnMinimizedInsteadOfClosed;
                    settings.CameraOn = loadedSettings.CameraOn;
                }
                catch (Exception e)
                {
                    throw new SettingsException("Error loading settings; see inner exception for details.", e);
                }
            }
        }

        /// <summary>
        /// Any failure while copying, serializing or writing is rethrown as SettingsException.
        /// </summary>
        public void Save()
        {
            if (settings == null)
                return;

            try
            {
                var newSettings = new Settings();
                newSettings.UserName = settings.UserName;
                // The login password is written only when automatic login is on; otherwise it is
                // left unassigned on the new object.
                if (settings.LoginAutomatically)
                    newSettings.Password = EncryptString(settings.Password);
                newSettings.Server = settings.Server;
                newSettings.GuestName = settings.GuestName;
                newSettings.GuestDialString = settings.GuestDialString;
                newSettings.LoginAutomatically = settings.LoginAutomatically;
                newSettings.RegisteredUserSelected = settings.RegisteredUserSelected;
                newSettings.GuestUserSelected = settings.GuestUserSelected;
                newSettings.VideoCaptureDeviceId = settings.VideoCaptureDeviceId;
                newSettings.AudioCaptureDeviceId = settings.AudioCaptureDeviceId;
                newSettings.AudioPlaybackDeviceId = settings.AudioPlaybackDeviceId;
                newSettings.AudioCaptureDeviceVolume = settings.AudioCaptureDeviceVolume;
                newSettings.SuppressVideoDriverWarning = settings.SuppressVideoDriverWarning;
                newSettings.ProxySettings = settings.ProxySettings;
                newSettings.WebProxyUserName = settings.WebProxyUserName;
                newSettings.WebProxyPassword = EncryptString(settings.WebProxyPassword);
                newSettings.WebProxyHost = settings.WebProxyHost;
                newSettings.WebProxyPort = settings.WebProxyPort;
                newSettings.StartupOnLogin = settings.StartupOnLogin;
                newSettings.CollectUsageData = settings.CollectUsageData;
                newSettings.FirstLogin = settings.FirstLogin;
                newSettings.RemotePresentationInSeparateWindow = settings.RemotePresentationInSeparateWindow;
                newSettings.RemotePresentationWindowRect = settings.RemotePresentationWindowRect;
                newSettings.ClosingMinimizesInstead = settings.ClosingMinimizesInstead;
                newSettings.TooltipOnMinimizedInsteadOfClosed = settings.TooltipOnMinimizedInsteadOfClosed;
                newSettings.CameraOn = settings.CameraOn;
                var newSettingsData = JsonConvert.SerializeObject(newSettings, Formatting.Indented);
                // Replaces the whole file each time.
                File.WriteAllText(filename, newSettingsData);
            }
            catch (Exception e)
            {
                throw new SettingsException("Error saving settings; see inner exception for details.", e);
            }
        }

        /// <summary>
        /// Returns the live object, so callers change it in place and the next Save writes those
        /// changes.
        /// </summary>
        public Settings Settings
        {
            get
            {
                if (settings == null)
                    throw new InvalidOperationException("Call Load() first");
                
                return settings;
            }
        }

        /// <summary>
        /// Available before Load, since it only depends on the constructor's folder.
        /// </summary>
        public string SettingsLocation
        {
            get { return filename; }
        }

        private readonly string filename;
        private Settings settings;
    }
}
