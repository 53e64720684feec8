using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Timers;

namespace IdentityService
{
    public class SAML
    {
        public const string IdentitySource = "SAML";

        /// <summary>
        /// One shared timer. Starting again disposes the previous timer, so only one sync schedule
        /// is active.
        /// </summary>
        private static Timer _timer;
        private const double SyncIntervalMS = 5000; // Interval to check for updates in ms

        public static void StartSyncTimer()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Dispose();
            }
            _timer = new Timer();
            _timer.Interval = SyncIntervalMS;
            // Elapsed runs on a thread-pool thread. Runs can overlap if one sync takes longer than
            // the interval.
            _timer.Elapsed += (object sender, ElapsedEventArgs e) => { SyncToAppSettings(); };
            _timer.Start();
            Console.WriteLine("SAML sync timer started");
        }

        public static void StopSyncTimer()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Dispose();
                _timer = null;
                Console.WriteLine("SAML sync timer stopped");
            }
        }

        /// Sync the SAML token from the proxy network extension to AppSettings
        public static void SyncToAppSettings()
        {
            // If the identity cache is disabled by policy, don't save the token it will be fetched at runtime
            if (!Service.IsIdentityCacheEnabled())
            {
                return;
            }
            string email = GetProxyUserEmail();
            string token = GetProxyCurrentSAMLKey();
            // An empty proxy token resets settings only if a token is cached. Otherwise an idle
            // machine would rewrite settings every 5 seconds.
            if (token == "")
            {
                // SAML token was cleared, so reset the Identity settings
                if (GetSAMLKey() != "")
                {
                    AppSettingsWrapper.ResetIdentity();
                }
                return;
            }

            // Persist all updated settings to cache
            // The app may update the UI before the service, so if it reads the source, it should match the stored email/token
            AppSettingsWrapper.SetInteractiveToken(token, false);
            AppSettingsWrapper.SetInteractiveUserEmail(email, false);
            AppSettingsWrapper.SetInteractiveSource(SAML.IdentitySource);
        }

        [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "GetUserEmailAddress")]
        static extern IntPtr GetUserEmailAddress();

        [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "GetCurrentSAMLKey")]
        static extern IntPtr GetCurrentSAMLKey();

        public static string GetSAMLKey()
        {
            return AppSettingsWrapper.GetInteractiveToken();
        }

        static string GetProxyUserEmail()
        {
            // Reads the returned native buffer as an ANSI string. A null pointer gives null.
            return Marshal.PtrToStringAnsi(GetUserEmailAddress());
        }

        static string GetProxyCurrentSAMLKey()
        {
            return Marshal.PtrToStringAnsi(GetCurrentSAMLKey());
        }

        [DllImport("sharednetworkextension.dll", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        static extern void SetCurrentSAMLKey(GoString samlKey);
    }

    /// <summary>
    /// Sequential pair of string and length passed by value to the native library.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct GoString
    {
        public string msg;
        public long len;

        public GoString(string msg)
        {
            this.msg = msg;
            // len counts UTF-16 characters of the managed string.
            this.len = msg.Length; // use string length instead of array length
        }
    }
}
