using IdentityService;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test here leaves the Go side signed in, so Dispose has to sign out again.
    /// </summary>
    public class SamlTests : IdentityTestBase
    {
        private static void SignIn(string email, string key)
        {
            GoFunctions.SetUserEmailAddress(new GoString(email));
            GoFunctions.SetCurrentSAMLKey(new GoString(key));
        }

        public override void Dispose()
        {
            // The timer is stopped before the sign-in is cleared, so no later tick copies this
            // test's sign-in into another test's settings.
            SAML.StopSyncTimer();
            SignIn("", "");
            base.Dispose();
        }

        [Fact]
        public void SyncToAppSettings_StoresTheExtensionsSignIn()
        {
            SignIn("saml.user@example.org", "key-1");
            SAML.SyncToAppSettings();
            Assert.Equal("key-1", AppSettingsWrapper.GetInteractiveToken());
            Assert.Equal("saml.user@example.org", AppSettingsWrapper.GetInteractiveUserEmail());
            Assert.Equal("SAML", AppSettingsWrapper.GetInteractiveSource());
        }

        [Fact]
        public void SyncToAppSettings_EmptyKeyResetsOnlyACachedToken()
        {
            // With no cached token, an empty key must leave the managed cache alone.
            AppSettingsWrapper.SetManagedSource("SECUR32_UPN");
            SignIn("", "");
            SAML.SyncToAppSettings();
            Assert.Equal("SECUR32_UPN", AppSettingsWrapper.GetManagedSource());

            SignIn("saml.user@example.org", "key-1");
            SAML.SyncToAppSettings();
            // Once a token has been cached, an empty key clears the interactive email and the
            // managed source too.
            SignIn("", "");
            SAML.SyncToAppSettings();
            Assert.Equal("", AppSettingsWrapper.GetInteractiveUserEmail());
            Assert.Equal("", AppSettingsWrapper.GetManagedSource());
        }

        [Fact]
        public void SyncToAppSettings_StoresNothingWithTheCacheDisabled()
        {
            // A string "true" under machine policy is enough to turn the cache off.
            Registry.SetValue(TestSupport.MachinePolicy, "DisableIdentityCache", "true");
            SignIn("saml.user@example.org", "key-1");
            SAML.SyncToAppSettings();
            Assert.Equal("", AppSettingsWrapper.GetInteractiveToken());
        }

        [Fact]
        public void SyncTimer_PicksUpANewKeyOnItsOwn()
        {
            SAML.StartSyncTimer();
            SignIn("saml.user@example.org", "key-2");
            // The timer runs on its own schedule, so the test polls instead of asserting at once.
            Assert.True(TestSupport.WaitFor(() => AppSettingsWrapper.GetInteractiveToken() == "key-2"));
        }
    }
}
