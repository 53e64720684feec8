using System;
using System.Text;
using System.Runtime.InteropServices;
using System.DirectoryServices.AccountManagement;

namespace IdentityService
{
    public class Secur32
    {
        [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetUserNameEx(int nameFormat, StringBuilder userName,
            ref int userNameSize);

        private enum EXTENDED_NAME_FORMAT
        {
            NameUnknown = 0,
            
            /* DN-style string, smartcard style */
            NameFullyQualifiedDN = 1,
            
            /* username format for downlevel compatibility  */
            NameSamCompatible = 2,
            
            /* Display Name, usually in form "GivenName Surname" */
            NameDisplay = 3,
            
            /* String-ized UUID as returned by IIDFromString() */
            NameUniqueId = 6,
            
            /* Canonical format that directory UI typically uses */
            NameCanonical = 7,

            /* username@domain, like internet style email name */
            NameUserPrincipal = 8,

            NameCanonicalEx = 9,

            /* serviceclass/host:port for service authentication */
            NameServicePrincipal = 10,

            /* FQDN of domain - compact form of canonical name.  Syntax is same as NameDnsDomain */
            NameDnsDomain = 12,
        }

        /// <summary>
        /// Asks the OS for the process user's name in the given format, using a 1024-character
        /// buffer whose size is passed in characters. A zero return means failure and throws, with
        /// the last Win32 error code in the message.
        /// </summary>
        private static string GetUserName(EXTENDED_NAME_FORMAT nameFormat)
        {
            int size = 1024;
            var userName = new StringBuilder(size);
            if (GetUserNameEx((int)nameFormat, userName, ref size) == 0)
            {
                throw new InvalidOperationException(string.Format(
                    "Error {0} while fetching the username",
                    Marshal.GetLastWin32Error()));
            }
            return userName.ToString();
        }

        /// <summary>
        /// The result is the user@domain form, which the caller then validates as an email address.
        /// </summary>
        public static string GetUPN()
        {
            return GetUserName(EXTENDED_NAME_FORMAT.NameUserPrincipal);
        }

        /// <summary>
        /// Display name as the account record holds it, usually "GivenName Surname".
        /// </summary>
        public static string GetName()
        {
            return GetUserName(EXTENDED_NAME_FORMAT.NameDisplay);
        }
    }
}
