/*
 * Stores the service's identity values in application settings, encrypted through
 * EncryptedPreferences, and reads them back. Each getter decrypts one numbered setting, and five
 * of them fall back to a matching plain setting when decryption yields an empty string. The
 * setters for those five encrypt into the numbered setting and empty the plain one, so after a
 * write the fallback no longer supplies a value. Setters take a save flag, so several values can
 * be staged in memory and written once by the last call. Any ConfigurationErrorsException is
 * handed to RecoverFromConfigurationErrorsException, which deletes the broken config file or ends
 * the process.
 */
using IdentityService.Properties;
using System;
using System.IO;
using System.IO.Ports;
using System.Configuration;
using System.Diagnostics;

namespace IdentityService
{
    /// <summary>
    /// Wraps all reading and writing of settings to/from the app settings file
    /// </summary>
    public class AppSettingsWrapper
    {
        #region Getters

        public static string GetManagedUserEmail()
        {
            try
            {
                string result = EncryptedPreferences.DecryptWithPassphrase(Settings.Default.Value1);
                // An empty decrypted Value1 means either that nothing was stored or that the value
                // exists only in ManagedIdentityUserEmail. In the second case the plain value is
                // returned as it is.
                if (result == "")
                {
                    result = Settings.Default.ManagedIdentityUserEmail;
                    if (result != "")
                    {
                        Console.WriteLine("Got Value1 via legacy fallback");
                    }
                }
                return result;
            }
            catch (ConfigurationErrorsException ex)
            {
                Console.WriteLine("Unable to get ManagedUserEmail (config): {0}", ex);
                // After recovery the getter falls through to return an empty string. If recovery
                // could not delete or clean the config, the process exits inside this call
                // instead.
                RecoverFromConfigurationErrorsException(ex);

            }
            catch (Exception ex)
            {
                // Any other exception, including one raised from EncryptedPreferences, is only
                // logged. Callers then receive an empty string, so a failure looks the same as an
                // unset value.
                Console.WriteLine("Unable to get ManagedUserEmail: {0}", ex);
            }

            return "";
        }

        /// <summary>
        /// Follows the same decrypt-then-fallback sequence as GetManagedUserEmail, using Value2 and
        /// the plain ManagedIdentityUserName setting.
        /// </summary>
        public static string GetManagedUserName()
        {
            try
            {
                string result = EncryptedPreferences.DecryptWithPassphrase(Settings.Default.Value2);
                if (result == "")
                {
                    result = Settings.Default.ManagedIdentityUserName;
                    if (result != "")
                    {
                        Console.WriteLine("Got Value2 via legacy fallback");
                    }
                }
                return result;
            }
            catch (ConfigurationErrorsException ex)
            {
                Console.WriteLine("Unable to get ManagedUserName (config): {0}", ex);
                RecoverFromConfigurationErrorsException(ex);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to get ManagedUserName: {0}", ex);
            }

            return "";
        }

        /// <summary>
        /// Service compares this string with IdentitySource.ToString of each source to decide
        /// whether a cached identity belongs to that source, so it must round-trip exactly, for
        /// example "AD_ATTRIBUTE=mail".
        /// </summary>
        public static string GetManagedSource()
        {
            try
            {
                string result = EncryptedPreferences.DecryptWithPassphrase(Settings.Default.Value3);
                if (result == "")
                {
                    result = Settings.Default.ManagedIdentitySource;
                    if (result != "")
                    {
                        Console.WriteLine("Got Value3 via legacy fallback");
                    }
                }
                return result;
            }
            catch (ConfigurationErrorsException ex)
            {
                Console.WriteLine("Unable to get ManagedSource (config): {0}", ex);
                RecoverFromConfigurationErrorsException(ex);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to get ManagedSource: {0}", ex);
            }

            return "";
        }

        /// <summary>
        /// Uses Value4 with the plain UserEmail setting as fallback. Service reads this only when
        /// no managed source produced an email and caching is enabled.
        /// </summary>
        public static string GetInteractiveUserEmail()
        {
            try
            {
                string result = EncryptedPreferences.DecryptWithPassphrase(Settings.Default.Value4);
                if (result == "")
                {
                    result = Settings.Default.UserEmail;
                    if (result != "")
                    {
                        Console.WriteLine("Got Value4 via fallback");
                    }
                }
                return result;
            }
            catch (ConfigurationErrorsException ex)
            {
                Console.WriteLine("Unable to get InteractiveUserEmail (config): {0}", ex);
                RecoverFromConfigurationErrorsException(ex);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to get InteractiveUserEmail: {0}", ex);
            }

            return "";
        }

        /// <summary>
        /// Uses Value5 with the plain UserName setting as fallback, in the same pattern as the
        /// other interactive getter.
        /// </summary>
        public static string GetInteractiveUserName()
        {
            try
            {
                string result = EncryptedPreferences.DecryptWithPassphrase(Settings.Default.Value5);
                if (result == "")
                {
                    result = Settings.Default.UserName;
                    if (result != "")
                    {
                        Console.WriteLine("Got InteractiveUserName via fallback");
                    }
                }
                return result;
            }
            catch (ConfigurationErrorsException ex)
            {
                Console.WriteLine("Unable to get InteractiveUserName (config): {0}", ex);
                RecoverFromConfigurationErrorsException(ex);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to get InteractiveUserName: {0}", ex);
            }

            return "";
        }

        /// <summary>
        /// Value6 has no plain fallback, so an empty decryption result is returned directly.
        /// </summary>
        public static string GetInteractiveSource()
        {
            try
            {
                return EncryptedPreferences.DecryptWithPassphrase(Settings.Default.Value6);
            }
            catch (ConfigurationErrorsException ex)
            {
                Console.WriteLine("Unable to get InteractiveSource (config): {0}", ex);
                RecoverFromConfigurationErrorsException(ex);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to get InteractiveSource: {0}", ex);
            }

            return "";
        }

        /// <summary>
        /// Value7 also has no plain fallback. SAML.GetSAMLKey returns this value, and
        /// SAML.SyncToAppSettings checks it for emptiness before deciding to reset all identity
        /// settings.
        /// </summary>
        public static string GetInteractiveToken()
        {
            try
            {
                return EncryptedPreferences.DecryptWithPassphrase(Settings.Default.Value7);
            }
            catch (ConfigurationErrorsException ex)
            {
                Console.WriteLine("Unable to get InteractiveToken (config): {0}", ex);
                RecoverFromConfigurationErrorsException(ex);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to get InteractiveToken: {0}", ex);
            }

            return "";
        }

        #endregion
        #region Setters

        /// <summary>
        /// Encrypts into Value1 and empties ManagedIdentityUserEmail, so the getter cannot later
        /// return a stale plain value. With save set to false, the change stays in memory until a
        /// later Save. Service passes false here and lets SetManagedSource save all three managed
        /// values together.
        /// </summary>
        public static void SetManagedUserEmail(string userEmail, bool save = true)
        {
            try
            {
                string encryptedString = EncryptedPreferences.EncryptWithPassphrase(userEmail);
                Settings.Default.Value1 = encryptedString;
                Settings.Default.ManagedIdentityUserEmail = "";
                if (save)
                {
                    Settings.Default.Save();
                }
            }
            catch (ConfigurationErrorsException ex)
            {
                Console.WriteLine("Unable to set ManagedUserEmail (config): {0}", ex);
                // A config error here leaves the new value unsaved, and recovery may delete the
                // file or end the process.
                RecoverFromConfigurationErrorsException(ex);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to set ManagedUserEmail: {0}", ex);
            }
        }

        /// <summary>
        /// Works like SetManagedUserEmail, writing Value2 and emptying ManagedIdentityUserName.
        /// </summary>
        public static void SetManagedUserName(string userName, bool save = true)
        {
            try
            {
                string encryptedString = EncryptedPreferences.EncryptWithPassphrase(userName);
                Settings.Default.Value2 = encryptedString;
                Settings.Default.ManagedIdentityUserName = "";
                if (save)
                {
                    Settings.Default.Save();
                }
            }
            catch (ConfigurationErrorsException ex)
            {
                Console.WriteLine("Unable to set ManagedUserName (config): {0}", ex);
                RecoverFromConfigurationErrorsException(ex);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to set ManagedUserName: {0}", ex);
            }
        }

        /// <summary>
        /// Writes Value3 and empties ManagedIdentitySource. Service calls this last with the
        /// default save, which persists the email and name staged before it.
        /// </summary>
        public static void SetManagedSource(string source, bool save = true)
        {
            try
            {
                string encryptedString = EncryptedPreferences.EncryptWithPassphrase(source);
                Settings.Default.Value3 = encryptedString;
                Settings.Default.ManagedIdentitySource = "";
                if (save)
                {
                    Settings.Default.Save();
                }
            }
            catch (ConfigurationErrorsException ex)
            {
                Console.WriteLine("Unable to set ManagedSource (config): {0}", ex);
                RecoverFromConfigurationErrorsException(ex);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to set ManagedSource: {0}", ex);
            }
        }

        /// <summary>
        /// Writes Value4 and empties UserEmail. SAML sync passes false and relies on
        /// SetInteractiveSource to save.
        /// </summary>
        public static void SetInteractiveUserEmail(string userEmail, bool save = true)
        {
            try
            {
                string encryptedString = EncryptedPreferences.EncryptWithPassphrase(userEmail);
                Settings.Default.Value4 = encryptedString;
                Settings.Default.UserEmail = "";
                if (save)
                {
                    Settings.Default.Save();
                }
            }
            catch (ConfigurationErrorsException ex)
            {
                Console.WriteLine("Unable to set InteractiveUserEmail (config): {0}", ex);
                RecoverFromConfigurationErrorsException(ex);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to set InteractiveUserEmail: {0}", ex);
            }
        }

        /// <summary>
        /// Writes Value5 and empties the plain UserName setting.
        /// </summary>
        public static void SetInteractiveUserName(string userName, bool save = true)
        {
            try
            {
                string encryptedString = EncryptedPreferences.EncryptWithPassphrase(userName);
                Settings.Default.Value5 = encryptedString;
                Settings.Default.UserName = "";
                if (save)
                {
                    Settings.Default.Save();
                }
            }
            catch (ConfigurationErrorsException ex)
            {
                Console.WriteLine("Unable to set InteractiveUserName (config): {0}", ex);
                RecoverFromConfigurationErrorsException(ex);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to set InteractiveUserName: {0}", ex);
            }
        }

        /// <summary>
        /// Value6 has no plain counterpart to clear. SAML sync calls this last with the default
        /// save, so the token, email and source reach the file together.
        /// </summary>
        public static void SetInteractiveSource(string source, bool save = true)
        {
            try
            {
                string encryptedString = EncryptedPreferences.EncryptWithPassphrase(source);
                Settings.Default.Value6 = encryptedString;
                if (save)
                {
                    Settings.Default.Save();
                }
            }
            catch (ConfigurationErrorsException ex)
            {
                Console.WriteLine("Unable to set InteractiveSource (config): {0}", ex);
                RecoverFromConfigurationErrorsException(ex);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to set InteractiveSource: {0}", ex);
            }
        }

        /// <summary>
        /// Writes the encrypted token into Value7. SAML sync passes false here so the token is
        /// saved along with the source.
        /// </summary>
        public static void SetInteractiveToken(string token, bool save = true)
        {
            try
            {
                string encryptedString = EncryptedPreferences.EncryptWithPassphrase(token);
                Settings.Default.Value7 = encryptedString;
                if (save)
                {
                    Settings.Default.Save();
                }
            }
            catch (ConfigurationErrorsException ex)
            {
                Console.WriteLine("Unable to set InteractiveToken (config): {0}", ex);
                RecoverFromConfigurationErrorsException(ex);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to set InteractiveToken: {0}", ex);
            }
        }

        #endregion
        #region Helpers

        /// <summary>
        /// Clears the stored interactive token unless the source name is exactly "SAML", then
        /// optionally saves. Service calls this with the managed source string, for example
        /// "AD_EMAIL", before caching a new managed identity, which discards any stored interactive
        /// token. Other identity settings are left unchanged.
        /// </summary>
        public static void ResetIdentitySourceSettings(string sourceName, bool save = true)
        {
            try
            {
                if (sourceName != "SAML")
                {
                    Settings.Default.Value7 = "";
                }
                if (save)
                {
                    Settings.Default.Save();
                }
            }
            catch (ConfigurationErrorsException ex)
            {
                Console.WriteLine("Unable to reset source settings (config): {0}", ex);
                RecoverFromConfigurationErrorsException(ex);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to reset source settings: {0}", ex);
            }
        }

        /// <summary>
        /// Empties all twelve identity settings, Value1 through Value7 plus the five plain ones,
        /// and always saves. Service uses this to clear its cache, and SAML sync uses it when the
        /// proxy's token becomes empty.
        /// </summary>
        public static void ResetIdentity()
        {
            try
            {
                Settings.Default.UserEmail = "";
                Settings.Default.UserName = "";
                Settings.Default.ManagedIdentityUserEmail = "";
                Settings.Default.ManagedIdentityUserName = "";
                Settings.Default.ManagedIdentitySource = "";
                Settings.Default.Value1 = "";
                Settings.Default.Value2 = "";
                Settings.Default.Value3 = "";
                Settings.Default.Value4 = "";
                Settings.Default.Value5 = "";
                Settings.Default.Value6 = "";
                Settings.Default.Value7 = "";
                Settings.Default.Save();
            }
            catch (ConfigurationErrorsException ex)
            {
                Console.WriteLine("Unable to reset identity (config): {0}", ex);
                RecoverFromConfigurationErrorsException(ex);

            }
            catch (Exception ex)
            {
                Console.WriteLine("Unable to reset identity: {0}", ex);
            }
        }

        private static void RecoverFromConfigurationErrorsException(ConfigurationErrorsException ex)
        {
            // Logs the failure before any repair attempt, so the cause is kept even if the process
            // exits below.
            EventLogger.WriteToEventLog("Failed to read app configuration", ex, EventLogEntryType.Error, EventLogMessageId.AppConfigurationRead);

            // Delete the bad config file
            if (DeleteConfigurationUsingException(ex))
            {
                Console.WriteLine("Bad configuration detected and cleaned up. Cleaning settings.");
                try
                {
                    // Setting Value1 and saving checks that settings can be written again after
                    // the delete. If that throws, the process exits with code 2.
                    Settings.Default.Value1 = "";
                    Settings.Default.Save();
                }
                catch (Exception ex2)
                {
                    EventLogger.WriteToEventLog("Failed to clean app configuration", ex2, EventLogEntryType.Error, EventLogMessageId.AppConfigurationClean);

                    Console.WriteLine("Unable to clean settings, restarting VelveTor: {0}", ex2);
                    // Environment.Exit ends the whole process, so no caller code after this point
                    // runs.
                    Environment.Exit(2);
                }
            }
            else
            {
                // No file could be found or deleted, so the settings cannot be repaired in place
                // and the process ends with code 2.
                EventLogger.WriteToEventLog("Failed to recover app configuration", EventLogEntryType.Error, EventLogMessageId.AppConfigurationDelete);

                Console.WriteLine("Unable to delete settings, restarting VelveTor");
                Environment.Exit(2);
            }
        }

        /// <summary>
        /// Deletes the configuration file named by the ConfigurationErrorsException.
        /// </summary>
        /// <returns>true if a tangible config was found and deleted,
        /// false otherwise.</returns>
        private static bool DeleteConfigurationUsingException(ConfigurationErrorsException ex)
        {
            // Stays false unless File.Delete returns normally. A missing path, or a path whose
            // file no longer exists, also returns false, which makes the caller exit.
            bool deleted = false;
            string configFile = string.Empty;

            // The exception's own Filename is tried first. If it is empty, a
            // ConfigurationErrorsException wrapped as the InnerException may carry the path
            // instead; only that one level of nesting is examined.
            if (!string.IsNullOrEmpty(ex.Filename))
                configFile = ex.Filename;
            else
            {
                ConfigurationErrorsException cex = ex.InnerException as ConfigurationErrorsException;
                if (cex != null && !string.IsNullOrEmpty(cex.Filename))
                    configFile = cex.Filename;
            }

            if (!string.IsNullOrEmpty(configFile) && File.Exists(configFile))
            {
                FileInfo fileInfo = new FileInfo(configFile);
                // The watcher is created before the delete, so it is ready for a deletion that
                // completes late.
                using FileSystemWatcher watcher = new FileSystemWatcher(fileInfo.Directory.FullName, fileInfo.Name);
                try
                {
                    File.Delete(configFile);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // A locked or protected file stays, and the caller ends the process.
                    return false;
                }
                deleted = true;
                // File.Delete can return while the file still exists if another handle keeps it
                // open. In that case, wait for the deleted event. The watcher only observes while
                // WaitForChanged runs, so each wait is one second long and the file is checked
                // again after it, in case the deletion completed before the wait began.
                while (File.Exists(configFile))
                {
                    watcher.WaitForChanged(WatcherChangeTypes.Deleted, 1000);
                }
            }
            return deleted;
        }

        #endregion
    }
}
