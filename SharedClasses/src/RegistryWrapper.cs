/*
 * Reads agent policy values from the registry by trying an ordered list of full key paths for each
 * value name and returning the first usable value, or a default. A PolicyValueName supplies the
 * name and its search order: user policy then machine policy, plus the user and machine settings
 * keys when built with backCompat. Each reader fetches values through the replaceable
 * RegistryGetValue delegate. The class also creates the per-user settings key that
 * EncryptedPreferences writes into.
 */
using Microsoft.Win32;
using System;

/** Wrapper for retrieving SelteDor agent policy settings from registry */
public class RegistryWrapper
{
    /** Collection of IT Admin policy entries */
    public struct RegistryKey
    {
        public const string Policy = @"SOFTWARE\Policies\SelteDor";
        /// <summary>
        /// Full paths include the hive name because Registry.GetValue expects the root key in the
        /// path string.
        /// </summary>
        public const string UserPolicy = @"HKEY_CURRENT_USER\" + Policy;
        public const string MachinePolicy = @"HKEY_LOCAL_MACHINE\" + Policy;

        // These should not be used to retrieve policy settings, but to set settings like encryption key
        public const string Settings = @"SOFTWARE\SelteDor";
        public const string UserSettings = @"HKEY_CURRENT_USER\" + Settings;
        public const string MachineSettings = @"HKEY_LOCAL_MACHINE\" + Settings;
    }

    /// <summary>
    /// Takes a full key path, a value name and a default. Registry.GetValue yields null for a
    /// missing key and yields the default for a missing value; every call here passes null as the
    /// default.
    /// </summary>
    internal static Func<string, string, object, object> RegistryGetValue = Registry.GetValue;

    // Prep the node for writing user values. This is needed for our encryption key
    public static void PrepRegistryForUserSettings()
    {
        // CreateSubKey opens or creates the key, and the handle is released at once. This must run
        // before EncryptedPreferences.SetEncryptionPassphrase, which returns false if the key is
        // absent.
        Registry.CurrentUser.CreateSubKey(RegistryKey.Settings)?.Dispose();
    }

    /// <summary>
    /// The first location holding a value decides. A string is true only if it trims to TRUE in any
    /// case, and a DWORD or QWORD is true when at least 1, so a DWORD 0 in the user policy key
    /// returns false without checking the machine key. Other types, such as binary, are logged and
    /// skipped.
    /// </summary>
    public static bool ReadBoolPolicy(PolicyValueName name, bool defaultValue)
    {
        foreach (var fullKey in name.GetCheckOrder())
        {
            var val = RegistryGetValue(fullKey, name.Name, null);
            if (val != null)
            {
                if (val is string stringVal)
                {
                    return stringVal.Trim().ToUpper() == "TRUE";
                }
                else if (val is int intVal)
                {
                    return intVal >= 1;
                }
                else if (val is Int64 longVal)
                {
                    return longVal >= 1;
                }
                else
                {
                    Console.WriteLine("Registry value "+fullKey+"\\"+name.Name+" incorrect type: "+val.GetType().Name);
                }
            }
        }

        return defaultValue;
    }

    /// <summary>
    /// Applies the same checks as ReadBoolPolicy but returns null when no location holds a usable
    /// value, so callers can tell an unset policy from false.
    /// </summary>
    public static bool? ReadOptionalBoolPolicy(PolicyValueName name)
    {
        foreach (var fullKey in name.GetCheckOrder())
        {
            var val = RegistryGetValue(fullKey, name.Name, null);
            if (val != null)
            {
                if (val is string stringVal)
                {
                    return stringVal.Trim().ToUpper() == "TRUE";
                }
                else if (val is int intVal)
                {
                    return intVal >= 1;
                }
                else if (val is Int64 longVal)
                {
                    return longVal >= 1;
                }
                else
                {
                    Console.WriteLine("Registry value " + fullKey + "\\" + name.Name + " incorrect type: " + val.GetType().Name);
                }
            }
        }

        return null;
    }

    public static string ReadStringPolicy(PolicyValueName name, string defaultValue = null)
    {
        foreach (var fullKey in name.GetCheckOrder())
        {
            try
            {
                // A non-string value, such as a DWORD, makes the cast throw; it is logged and the
                // next location is tried. An empty string is not null, so it ends the search.
                var val = (string)RegistryGetValue(fullKey, name.Name, null);
                if (val != null)
                {
                    return val;
                }
            }
            catch (System.InvalidCastException e)
            {
                Console.WriteLine("Registry value " + fullKey + "\\" + name.Name + " incorrect type: " + e.Message);
            }
        }

        return defaultValue;
    }

    public static string[] ReadMultiStringPolicy(PolicyValueName name, string[] defaultValue = null)
    {
        foreach (var fullKey in name.GetCheckOrder())
        {
            try
            {
                // Only a multi-string value casts to string[]. A plain string value fails the
                // cast, and the next location is checked.
                var val = (string[])RegistryGetValue(fullKey, name.Name, null);
                if (val != null)
                {
                    return val;
                }
            }
            catch (System.InvalidCastException e)
            {
                Console.WriteLine("Registry value " + fullKey + "\\" + name.Name + " incorrect type: " + e.Message);
            }
        }

        return defaultValue;
    }


    /** Helpers for organizing policy value names */
    public class PolicyValueName
    {
        /// <summary>
        /// Private, so the static properties below are the only way to get instances. Each property
        /// read builds a new object.
        /// </summary>
        private PolicyValueName(string name, bool backCompat = false)
        {
            Name = name;
            this.backCompat = backCompat;
        }

        public string Name { get; private set; }
        private bool backCompat = false;

        /** Policy values should take effect from the following settings locations. The backCompat list is only
         * used where we wish to also search the settings location */
        private static string[] policyCheckOrder = new string[]
        {
            RegistryKey.UserPolicy,
            RegistryKey.MachinePolicy
        };
        /// <summary>
        /// For example, LicenseTag set only under HKEY_CURRENT_USER\SOFTWARE\SelteDor is found on
        /// the third check.
        /// </summary>
        private static string[] policyCheckOrderBackCompat = new string[]
        {
            RegistryKey.UserPolicy,
            RegistryKey.MachinePolicy,
            RegistryKey.UserSettings,
            RegistryKey.MachineSettings
        };

        public static PolicyValueName LicenseTag => new PolicyValueName("LicenseTag", backCompat: true);

        public static PolicyValueName PreferredProxyPort => new PolicyValueName("ServicePort", backCompat: true);

        public static PolicyValueName AllowedHosts => new PolicyValueName("AllowedHosts", backCompat: true);

        public static PolicyValueName IdentitySources => new PolicyValueName("IdentitySources", backCompat: true);

        public static PolicyValueName DisableIdentityCache => new PolicyValueName("DisableIdentityCache", backCompat: true);

        public static PolicyValueName MinimizeToTray => new PolicyValueName("MinimizeToSystemTray", backCompat: true);

        public static PolicyValueName StartMinimizedToTray => new PolicyValueName("StartMinimizedToSystemTray", backCompat: true);

        public static PolicyValueName UpstreamProxy => new PolicyValueName("UpstreamProxy", backCompat: true);

        public static PolicyValueName UpstreamProxyPACURL => new PolicyValueName("UpstreamProxyPACURL", backCompat: true);

        /// <summary>
        /// This name and those below have no backCompat, so only the two policy keys are searched.
        /// </summary>
        public static PolicyValueName AllowedExecutablePaths => new PolicyValueName("AllowedExecutablePaths");

        public static PolicyValueName AllowedExecutablePathsWithChildInheritance => new PolicyValueName("AllowedExecutablePathsWithChildInheritance");

        public static PolicyValueName AllowedWinHTTP => new PolicyValueName("AllowedWinHTTP");

        public static PolicyValueName UserName => new PolicyValueName("UserName");

        public static PolicyValueName UserEmail => new PolicyValueName("UserEmail");

        public static PolicyValueName ServiceDebugLogPath => new PolicyValueName("ServiceDebugLogPath");

        public static PolicyValueName ForcedHosts => new PolicyValueName("ForcedHosts");

        public static PolicyValueName EventLogEnabled => new PolicyValueName("EventLogEnabled");

        public string[] GetCheckOrder()
        {
            // Returns a shared static array, so changing its contents would change the search
            // order for every name.
            return backCompat ? policyCheckOrderBackCompat : policyCheckOrder;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /** Helpers for organizing setting value names */
    public class SettingValueName
    {
        private SettingValueName(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        /// <summary>
        /// EncryptedPreferences stores its DPAPI-protected passphrase under this value name in the
        /// settings key.
        /// </summary>
        public static SettingValueName EncryptionPhrase => new SettingValueName("EP");

        public override string ToString()
        {
            return Name;
        }
    }
}
