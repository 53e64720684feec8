using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using IdentityService;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class IdentityTests : IdentityTestBase
    {
        private static string LocalUpn => Environment.UserName + "@example.com";

        [Fact]
        public void GetIdentity_WithNoPolicy_AnswersFromTheOsAccount_AndCachesIt()
        {
            var identity = Service.GetIdentity();

            Assert.Equal(LocalUpn, identity.Email);
            Assert.Equal(TestSupport.AccountFullName(), identity.FullName);
            Assert.True(identity.IsManaged);
            Assert.Equal("SECUR32_UPN", AppSettingsWrapper.GetManagedSource());
            Assert.Equal(LocalUpn, AppSettingsWrapper.GetManagedUserEmail());
        }

        [Fact]
        public void IdentitySourceParse_HandlesNoPolicyNoneValuesAndUnknownNames()
        {
            // Null means no policy at all, unlike an empty list, which comes from "" or a trimmed,
            // case-insensitive "none".
            Assert.Null(IdentitySource.Parse(null));
            Assert.Empty(IdentitySource.Parse(""));
            Assert.Empty(IdentitySource.Parse(" none "));
            var sources = IdentitySource.Parse(" ad_attr = mail ,Registry,bogus");
            // Source names are trimmed and uppercased, but an attribute value such as "mail" keeps
            // its case.
            Assert.Equal("AD_ATTR=mail,REGISTRY,BOGUS", IdentitySource.ToString(sources));
            // Only REGISTRY opts out of the cache. Unknown names are kept and cache like the rest.
            Assert.Equal(new[] { true, false, true }, sources.Select(s => s.UseIdentityCache));
        }

        [Fact]
        public void GetIdentity_SkipsInvalidEmailsAndUnknownSources_AndRegistryIsNeverCached()
        {
            // BOGUS is skipped and the REGISTRY email is invalid, so only SECUR32_UPN can answer.
            Registry.SetValue(TestSupport.UserPolicy, "IdentitySources", "BOGUS,REGISTRY,SECUR32_UPN");
            Registry.SetValue(TestSupport.UserPolicy, "UserEmail", "not an email.");
            Assert.Equal(LocalUpn, Service.GetIdentity().Email);

            Registry.SetValue(TestSupport.UserPolicy, "UserEmail", "policy@example.org");
            Registry.SetValue(TestSupport.UserPolicy, "UserName", "Policy User");
            // The first call cached the SECUR32_UPN answer under this same source string. Without
            // this reset the cache would answer.
            AppSettingsWrapper.ResetIdentity();
            var identity = Service.GetIdentity();
            Assert.Equal(("policy@example.org", "Policy User", true), (identity.Email, identity.FullName, identity.IsManaged));
            // REGISTRY answers are never written to the cache.
            Assert.Equal("", AppSettingsWrapper.GetManagedSource());
        }

        [Fact]
        public void GetIdentity_UsesTheCacheOnlyForTheSameSourceString()
        {
            Registry.SetValue(TestSupport.UserPolicy, "IdentitySources", "SECUR32_UPN");
            Service.GetIdentity();
            Environment.SetEnvironmentVariable("STUB_DOMAIN", null); // the source now fails

            // The cache still answers while the live source fails, because the source string is
            // unchanged.
            var cached = Service.GetIdentity();
            Assert.Equal((LocalUpn, true), (cached.Email, cached.IsManaged));

            // A different source string, even one naming no known source, is enough to bypass the
            // cache.
            Registry.SetValue(TestSupport.UserPolicy, "IdentitySources", "SECURE32_UPN");
            var other = Service.GetIdentity();
            Assert.Equal(("", false), (other.Email, other.IsManaged));
        }

        [Fact]
        public void GetIdentity_ClearsACachedInvalidEmail()
        {
            Registry.SetValue(TestSupport.UserPolicy, "IdentitySources", "SECUR32_UPN");
            Environment.SetEnvironmentVariable("STUB_DOMAIN", null);
            AppSettingsWrapper.SetInteractiveUserEmail("interactive@example.org");
            AppSettingsWrapper.SetManagedUserEmail("broken@");
            AppSettingsWrapper.SetManagedSource("SECUR32_UPN");

            var identity = Service.GetIdentity();

            // A cached email that fails validation is dropped with no fallback. The interactive
            // login is cleared too.
            Assert.Equal(("", false), (identity.Email, identity.IsManaged));
            Assert.Equal("", AppSettingsWrapper.GetManagedSource());
            Assert.Equal("", AppSettingsWrapper.GetInteractiveUserEmail());
        }

        [Fact]
        public void GetIdentity_WithCacheDisabled_ClearsTheCache_AndAnswersOnlyFromLiveSources()
        {
            AppSettingsWrapper.SetInteractiveUserEmail("interactive@example.org");
            Registry.SetValue(TestSupport.UserPolicy, "DisableIdentityCache", 1);

            Assert.Equal(LocalUpn, Service.GetIdentity().Email);
            Assert.Equal("", AppSettingsWrapper.GetManagedSource());
            Assert.Equal("", AppSettingsWrapper.GetInteractiveUserEmail());

            // With the cache disabled nothing was stored, so a failing source now yields an empty,
            // unmanaged identity.
            Environment.SetEnvironmentVariable("STUB_DOMAIN", null);
            var identity = Service.GetIdentity();
            Assert.Equal(("", false), (identity.Email, identity.IsManaged));
        }

        [Fact]
        public void GetIdentity_WithNoManagedSource_FallsBackToTheInteractiveLogin()
        {
            // An empty source list falls back to the interactive login, which is never marked as
            // managed.
            Registry.SetValue(TestSupport.UserPolicy, "IdentitySources", "NONE");
            AppSettingsWrapper.SetInteractiveUserEmail("interactive@example.org");
            AppSettingsWrapper.SetInteractiveUserName("Interactive User");

            var identity = Service.GetIdentity();

            Assert.Equal(("interactive@example.org", "Interactive User", false), (identity.Email, identity.FullName, identity.IsManaged));
        }

        [Fact]
        public void RegistryWrapper_ReadsUserPolicyBeforeMachinePolicy_AndSettingsOnlyForBackCompatValues()
        {
            Registry.SetValue(TestSupport.MachinePolicy, "UserEmail", "machine@example.org");
            Assert.Equal("machine@example.org", RegistryWrapper.ReadStringPolicy(RegistryWrapper.PolicyValueName.UserEmail));
            Registry.SetValue(TestSupport.UserPolicy, "UserEmail", "user@example.org");
            Assert.Equal("user@example.org", RegistryWrapper.ReadStringPolicy(RegistryWrapper.PolicyValueName.UserEmail));

            // The settings key is read only for IdentitySources, so UserName there stays unseen.
            Registry.SetValue(TestSupport.UserSettings, "IdentitySources", "AD_UPN");
            Registry.SetValue(TestSupport.UserSettings, "UserName", "Settings User");
            Assert.Equal("AD_UPN", RegistryWrapper.ReadStringPolicy(RegistryWrapper.PolicyValueName.IdentitySources));
            Assert.Null(RegistryWrapper.ReadStringPolicy(RegistryWrapper.PolicyValueName.UserName));
        }

        [Fact]
        public void RegistryWrapper_ReadsBoolPoliciesFromStringsAndNumbers_AndIgnoresOtherTypes()
        {
            var name = RegistryWrapper.PolicyValueName.DisableIdentityCache;
            // Bool strings are trimmed and case-insensitive. DWORD and QWORD numbers are accepted
            // too.
            Registry.SetValue(TestSupport.UserPolicy, name.Name, " true ");
            Assert.True(RegistryWrapper.ReadBoolPolicy(name, false));
            Registry.SetValue(TestSupport.UserPolicy, name.Name, 0);
            Assert.False(RegistryWrapper.ReadOptionalBoolPolicy(name));
            Registry.SetValue(TestSupport.UserPolicy, name.Name, 1L, RegistryValueKind.QWord);
            Assert.True(RegistryWrapper.ReadBoolPolicy(name, false));

            // A binary value in user policy is ignored, so the machine policy decides.
            Registry.SetValue(TestSupport.UserPolicy, name.Name, new byte[] { 1 });
            Registry.SetValue(TestSupport.MachinePolicy, name.Name, "TRUE");
            Assert.True(RegistryWrapper.ReadBoolPolicy(name, false));
            // A number where a string is expected falls back to the default.
            Registry.SetValue(TestSupport.UserPolicy, "UserEmail", 5);
            Assert.Equal("none", RegistryWrapper.ReadStringPolicy(RegistryWrapper.PolicyValueName.UserEmail, "none"));
        }

        [Fact]
        public void EncryptedPreferences_OnlyTheSamePassphraseDecrypts()
        {
            var passphraseCache = typeof(EncryptedPreferences).GetField("passphraseBytes", BindingFlags.NonPublic | BindingFlags.Static);
            var original = EncryptedPreferences.GetEncryptionPassphrase();
            var secret = EncryptedPreferences.EncryptWithPassphrase("secret");
            Assert.Equal("secret", EncryptedPreferences.DecryptWithPassphrase(secret));
            try
            {
                var other = Guid.NewGuid().ToString();
                Assert.True(EncryptedPreferences.SetEncryptionPassphrase(other));
                Assert.Equal(other, EncryptedPreferences.GetEncryptionPassphrase());
                // The key bytes are cached statically. Emptying them makes decryption use the new
                // passphrase instead of the old one's bytes.
                passphraseCache.SetValue(null, new byte[0]);
                Assert.Equal("", EncryptedPreferences.DecryptWithPassphrase(secret));
            }
            finally
            {
                EncryptedPreferences.SetEncryptionPassphrase(original);
                // Clear the cache again so later tests don't decrypt with bytes from the random
                // passphrase.
                passphraseCache.SetValue(null, new byte[0]);
            }
        }

        [Fact]
        public void AppSettingsWrapper_RecoversFromABrokenSettingsFile()
        {
            AppSettingsWrapper.SetManagedSource("SECUR32_UPN");
            // The newest user.config is the one the line above just wrote.
            var file = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))
                .GetFiles("user.config", SearchOption.AllDirectories).OrderBy(f => f.LastWriteTimeUtc).Last().FullName;
            // Truncated XML makes Reload hit a configuration error, which recovery must absorb.
            File.WriteAllText(file, "<configuration><broken");
            IdentityService.Properties.Settings.Default.Reload();

            // The broken file reads back as empty values and can be written again.
            Assert.Equal("", AppSettingsWrapper.GetManagedSource());
            Assert.True(File.Exists(file));
            AppSettingsWrapper.SetManagedSource("AD_UPN");
            IdentityService.Properties.Settings.Default.Reload();
            Assert.Equal("AD_UPN", AppSettingsWrapper.GetManagedSource());

            // A file it can't delete is reported as kept, so recovery ends the process (exit 2).
            var kept = Path.Combine(TestSupport.NewTempDir(), "user.config");
            File.WriteAllText(kept, "<configuration><broken");
            // An immutable file cannot be deleted, which forces the kept path.
            TestSupport.Run("chattr", $"+i \"{kept}\"");
            try
            {
                var delete = typeof(AppSettingsWrapper).GetMethod("DeleteConfigurationUsingException", BindingFlags.NonPublic | BindingFlags.Static);
                Assert.False((bool)delete.Invoke(null, new object[] { new ConfigurationErrorsException("broken", kept, 1) }));
            }
            finally
            {
                // The flag must be removed, or the temp file could never be cleaned up.
                TestSupport.Run("chattr", $"-i \"{kept}\"");
            }
        }
    }
}
