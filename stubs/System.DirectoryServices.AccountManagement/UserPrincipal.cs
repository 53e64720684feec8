// Stand-in for System.DirectoryServices.AccountManagement, which Mono lacks; loaded from the
// program's folder. Only what the IdentityService calls. The directory work is handed on to Mono's
// System.DirectoryServices: the Domain context is the LDAP path in the setting STUB_LDAP_PATH
// (e.g. LDAP://127.0.0.1:3890/dc=example,dc=com), a user is found by sAMAccountName or
// userPrincipalName, and a principal's properties are its entry's attributes.
namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain = 1
    }

    public class PrincipalContext
    {
        internal readonly string Path;

        public PrincipalContext(ContextType contextType)
        {
            Path = Environment.GetEnvironmentVariable("STUB_LDAP_PATH")
                   ?? throw new InvalidOperationException("The domain cannot be reached: STUB_LDAP_PATH is not set");
        }
    }

    // The members sit on the classes that declare them in the real assembly, so code compiled
    // against it binds to these.
    public class Principal
    {
        internal DirectoryEntry Entry;

        public string DisplayName => Attribute("displayName");

        public string UserPrincipalName => Attribute("userPrincipalName");

        public object GetUnderlyingObject() => Entry;

        internal string Attribute(string name) => Entry.Properties[name].Value as string;
    }

    public class UserPrincipal : Principal
    {
        public string EmailAddress => Attribute("mail");

        public string GivenName => Attribute("givenName");

        public string Surname => Attribute("sn");

        /// <summary>Finds DOMAIN\user, user or a UPN; null when no user matches.</summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            var name = identityValue.Substring(identityValue.IndexOf('\\') + 1);
            var escaped = name.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
            // Not disposed: the entry found goes on using the root's connection.
            var searcher = new DirectorySearcher(new DirectoryEntry(context.Path),
                $"(|(sAMAccountName={escaped})(userPrincipalName={escaped}))");
            var result = searcher.FindOne();
            return result == null ? null : new UserPrincipal { Entry = result.GetDirectoryEntry() };
        }
    }
}
