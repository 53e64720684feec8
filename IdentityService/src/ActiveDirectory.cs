/*
 * Looks up the logged-on Windows user in the domain directory and reads identity fields from the
 * resulting UserPrincipal. GetUserPrincipal runs first, and the other methods each take its
 * result.
 */
using System.Linq;
using System.DirectoryServices;
using System.Management;
using System.DirectoryServices.AccountManagement;

namespace IdentityService
{
    public class ActiveDirectory
    {
        public static UserPrincipal GetUserPrincipal()
        {
            using ManagementObjectSearcher search = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
            using ManagementObjectCollection results = search.Get();
            // The WMI query returns the Win32_ComputerSystem row, whose UserName holds the console
            // session user. First throws if the query yields no rows.
            string userName = (string)results.Cast<ManagementBaseObject>().First()["UserName"];
            // FindByIdentity searches the current domain for the account named by WMI.
            return UserPrincipal.FindByIdentity(new PrincipalContext(ContextType.Domain), userName);
        }

        public static string GetEmail(UserPrincipal user)
        {
            return user.EmailAddress;
        }

        public static string GetUPN(UserPrincipal user)
        {
            return user.UserPrincipalName;
        }

        public static string GetName(UserPrincipal user)
        {
            // Falls back in this order: display name, then "given surname", then given name alone,
            // then surname alone, then null. For example, a blank DisplayName with GivenName "Ana"
            // and a blank Surname returns "Ana".
            if (!string.IsNullOrWhiteSpace(user.DisplayName))
            {
                return user.DisplayName;
            }
            if (!string.IsNullOrWhiteSpace(user.GivenName) && !string.IsNullOrWhiteSpace(user.Surname))
            {
                return user.GivenName + " " + user.Surname;
            }
            if (!string.IsNullOrWhiteSpace(user.GivenName))
            {
                return user.GivenName;
            }
            if (!string.IsNullOrWhiteSpace(user.Surname))
            {
                return user.Surname;
            }
            return null;
        }

        public static string GetCustomAttribute(UserPrincipal user, string attribute)
        {
            var underlyingUser = user.GetUnderlyingObject() as DirectoryEntry;
            // Reads the raw directory attribute by its LDAP name. An attribute that is unset on
            // the user gives a null Value, which is returned as null rather than an empty string.
            object value = underlyingUser.Properties[attribute].Value;
            return value == null ? null : value.ToString();
        }
    }
}
