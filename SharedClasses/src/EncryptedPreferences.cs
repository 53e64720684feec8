/*
 * Keeps a per-user passphrase in the current user's registry, protected with Windows DPAPI, and
 * uses it as an AES key to turn strings into Base64 ciphertext and back. Both passphrase methods
 * open the settings subkey without creating it, so RegistryWrapper.PrepRegistryForUserSettings
 * must run first. The AES key is derived from the passphrase once and then cached for the life of
 * the process.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public class EncryptedPreferences
{
    /// <summary>
    /// Same subkey as RegistryWrapper.RegistryKey.Settings, opened under HKEY_CURRENT_USER.
    /// </summary>
    private static string SettingsBaseKey = "SOFTWARE\\SelteDor";
    private static string PassphraseValueName = RegistryWrapper.SettingValueName.EncryptionPhrase.Name;
    /// <summary>
    /// Protect and Unprotect must receive the same bytes, or unprotecting fails.
    /// </summary>
    private static byte[] s_additionalEntropy = { 0, 0, 0, 0, 0 };

    /// <summary>
    /// Returns false if the subkey is missing or if protection or the write fails. The stored
    /// binary value is the DPAPI output, not the plain text.
    /// </summary>
    public static bool SetEncryptionPassphrase(string uuid)
    {
        try
        {
            //Encrypt the data using DataProtectionScope.CurrentUser. The result can be decrypted
            //  only by the same current user.
            byte[] encryptedBytes = ProtectedData.Protect(Encoding.ASCII.GetBytes(uuid), s_additionalEntropy, DataProtectionScope.CurrentUser);
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsBaseKey, true);
            if (key == null)
            {
                return false;
            }
            key.SetValue(PassphraseValueName, encryptedBytes);
            return true;
        }
        catch (CryptographicException e)
        {
            Console.WriteLine("Data was not encrypted. An error occurred.");
            Console.WriteLine(e.ToString());
            return false;
        }
        catch (Exception e)
        {
            Console.WriteLine("Error setting encryption passphrase.");
            Console.WriteLine(e.ToString());
            return false;
        }
    }
    

    /// <summary>
    /// Returns null when the subkey or value is absent or unprotecting fails, as when another
    /// Windows user wrote the value.
    /// </summary>
    public static string GetEncryptionPassphrase()
    {
        using RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsBaseKey, true);
        if (key == null)
        {
            return null;
        }

        byte[] encryptedBytes = (byte[])key.GetValue(PassphraseValueName, null);
        if (encryptedBytes == null)
        {
            return null;
        }

        try
        {
            //Decrypt the data using DataProtectionScope.CurrentUser.
            byte[] decryptedBytes = ProtectedData.Unprotect(encryptedBytes, s_additionalEntropy, DataProtectionScope.CurrentUser);
            return Encoding.ASCII.GetString(decryptedBytes);
        }
        catch (CryptographicException e)
        {
            Console.WriteLine("Data was not decrypted. An error occurred.");
            Console.WriteLine(e.ToString());
            return null;
        }
        catch (Exception e)
        {
            Console.WriteLine("Error getting encryption passphrase.");
            Console.WriteLine(e.ToString());
            return null;
        }
    }

    /// <summary>
    /// Empty means not yet loaded. Once filled it is never reloaded, so a later
    /// SetEncryptionPassphrase takes effect only in a new process.
    /// </summary>
    private static byte[] passphraseBytes = new byte[0];

    /// <summary>
    /// Removes dashes and takes the UTF-8 bytes, so a 36-character passphrase with four dashes
    /// becomes 32 bytes, an AES-256 key. With no stored passphrase the empty array is returned, and
    /// the next call tries the registry again.
    /// </summary>
    private static byte[] GetAESKeyFromPassphrase()
    {
        if (passphraseBytes.Length == 0)
        {
            string passphrase = GetEncryptionPassphrase();
            if (passphrase == null)
            {
                return passphraseBytes;
            }
            passphraseBytes = Encoding.UTF8.GetBytes(passphrase.Replace("-", ""));
        }
        return passphraseBytes;
    }

    public static string EncryptWithPassphrase(string plainText)
    {
        byte[] iv = new byte[16];

        using (Aes aesAlg = Aes.Create())
        {
            // Aes rejects keys other than 16, 24 or 32 bytes, including an empty one, so this
            // method then throws.
            aesAlg.Key = GetAESKeyFromPassphrase();
            aesAlg.IV = iv; // Set the IV in the AES instance

            ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

            using (var msEncrypt = new MemoryStream())
            {
                using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                using (var swEncrypt = new StreamWriter(csEncrypt))
                {
                    swEncrypt.Write(plainText);
                }

                // Read only after the writer and CryptoStream are disposed, since disposal writes
                // the final padded block.
                var encrypted = msEncrypt.ToArray();
                return Convert.ToBase64String(encrypted);
            }
        }
    }

    public static string DecryptWithPassphrase(string cipherText)
    {
        try
        {
            byte[] iv = new byte[16]; // Create a 16-byte IV
            byte[] combinedBytes = Convert.FromBase64String(cipherText);

            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = GetAESKeyFromPassphrase();
                aesAlg.IV = iv; // Set the IV in the AES instance

                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (var msDecrypt = new MemoryStream(combinedBytes))
                using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                using (var srDecrypt = new StreamReader(csDecrypt))
                {
                    return srDecrypt.ReadToEnd();
                }
            }
        }
        catch (Exception) //In the event there is no passphrase or bad passphrase, we want to be able to just fail out to the else portion of this if
        {
            return "";
        }
    }

}
