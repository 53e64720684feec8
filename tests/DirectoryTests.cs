using System;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using IdentityService;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>The test domain directory (directory/start.sh), at the port of the setting LDAP_PORT.</summary>
    public sealed class DirectoryFixture : IDisposable
    {
        private readonly string dataDir = TestSupport.NewTempDir();
        public readonly string LdapPath = $"LDAP://127.0.0.1:{Environment.GetEnvironmentVariable("LDAP_PORT") ?? "3890"}/dc=example,dc=com";

        public DirectoryFixture()
        {
            TestSupport.Run("sh", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "directory", "start.sh")}\" \"{dataDir}\"");
        }

        public void Dispose()
        {
            Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(dataDir, "slapd.pid")).Trim())).Kill();
        }
    }

    public class DirectoryTests : IdentityTestBase, IClassFixture<DirectoryFixture>
    {
        private readonly DirectoryFixture directory;

        public DirectoryTests(DirectoryFixture directory)
        {
            this.directory = directory;
            Environment.SetEnvironmentVariable("STUB_LDAP_PATH", directory.LdapPath);
        }

        private static UserPrincipal Find(string name) =>
            UserPrincipal.FindByIdentity(new PrincipalContext(ContextType.Domain), name);

        [Fact]
        public void GetIdentity_OverAdEmail_AnswersTheSignedInUsersDirectoryEntry()
        {
            Registry.SetValue(TestSupport.UserPolicy, "IdentitySources", "AD_EMAIL");
            var identity = Service.GetIdentity();
            Assert.Equal(("ada.lovelace@example.com", "Ada Lovelace", true), (identity.Email, identity.FullName, identity.IsManaged));
        }

        [Fact]
        public void GetIdentity_OverAdUpnAndAttribute_AndFallsThroughMalformedAndMissingUsers()
        {
            Registry.SetValue(TestSupport.UserPolicy, "IdentitySources", "AD_ATTR,AD_UPN");
            Assert.Equal(Environment.UserName + "@example.com", Service.GetIdentity().Email);
            Registry.SetValue(TestSupport.UserPolicy, "IdentitySources", "AD_ATTR=extensionAttribute1");
            Assert.Equal("ada@personal.example.org", Service.GetIdentity().Email);

            // A search base that holds no entry for the signed-in user.
            Environment.SetEnvironmentVariable("STUB_LDAP_PATH", directory.LdapPath.Replace("/dc=", "/cn=grace,dc="));
            Registry.SetValue(TestSupport.UserPolicy, "IdentitySources", "AD_UPN,REGISTRY");
            Registry.SetValue(TestSupport.UserPolicy, "UserEmail", "fallback@example.org");
            Assert.Equal("fallback@example.org", Service.GetIdentity().Email);
        }

        [Fact]
        public void GetName_PrefersDisplayName_ThenGivenAndSurname_ThenEither()
        {
            Assert.Equal("Ada Lovelace", ActiveDirectory.GetName(Find(Environment.UserName)));
            Assert.Equal("Grace Hopper", ActiveDirectory.GetName(Find("EXAMPLE\\grace")));
            Assert.Equal("Linus", ActiveDirectory.GetName(Find("linus")));
            Assert.Equal("Torvalds", ActiveDirectory.GetName(Find("torvalds")));
            Assert.Null(ActiveDirectory.GetName(Find("nameless")));
            Assert.Null(Find("nobody-in-directory"));
        }

        [Fact]
        public void GetCustomAttribute_ReadsTheRawAttribute_AndNullWhenMissing()
        {
            Assert.Equal("ada@personal.example.org", ActiveDirectory.GetCustomAttribute(Find(Environment.UserName), "extensionAttribute1"));
            Assert.Null(ActiveDirectory.GetCustomAttribute(Find("grace"), "extensionAttribute1"));
        }
    }
}
