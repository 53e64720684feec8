using System;
using IdentityService;

/// <summary>
/// What a program using the IdentityService library does: it prepares the user's settings key and
/// encryption passphrase, then resolves the identity. Given an email and a SAML key, it also plays the
/// network extension's sign-in through GoFunctions, syncs it into the app settings and resolves again.
/// Usage: IdentityExample.exe [email samlKey]
/// </summary>
internal static class Program
{
    private static void Main(string[] args)
    {
        RegistryWrapper.PrepRegistryForUserSettings();
        if (EncryptedPreferences.GetEncryptionPassphrase() == null)
        {
            EncryptedPreferences.SetEncryptionPassphrase(Guid.NewGuid().ToString());
        }
        Print(Service.GetIdentity());

        if (args.Length == 2)
        {
            GoFunctions.SetUserEmailAddress(new GoString(args[0]));
            GoFunctions.SetCurrentSAMLKey(new GoString(args[1]));
            SAML.SyncToAppSettings();
            Console.WriteLine("After SAML sync: interactive email={0}, source={1}, token stored={2}",
                AppSettingsWrapper.GetInteractiveUserEmail(), AppSettingsWrapper.GetInteractiveSource(),
                AppSettingsWrapper.GetInteractiveToken() != "");
            Print(Service.GetIdentity());
        }
    }

    private static void Print(Service.Identity identity)
    {
        Console.WriteLine("FullName={0}, Email={1}, IsManaged={2}", identity.FullName, identity.Email, identity.IsManaged);
    }
}
