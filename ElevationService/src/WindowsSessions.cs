using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace ElevationService
{
    /// <summary>
    /// Manages Windows session and process operations for application elevation.
    /// </summary>
    /// <remarks>
    /// <para>This class provides functionality to:</para>
    /// <list type="bullet">
    ///     <item><description>Enumerate and monitor active Windows sessions</description></item>
    ///     <item><description>Detect running processes within specific sessions</description></item>
    ///     <item><description>Manage user registry settings in the correct user context</description></item>
    ///     <item><description>Handle configuration updates with proper session awareness</description></item>
    /// </list>
    ///
    /// <para><strong>Session Management:</strong></para>
    /// <para>Implements Windows session management using WTSEnumerateSessions to track
    /// and monitor active user sessions, ensuring operations are performed in the
    /// appropriate user context.</para>
    ///
    /// <para><strong>Process Detection:</strong></para>
    /// <para>Uses Process.GetProcessesByName with session verification to accurately
    /// detect if specific applications are running in the correct user context.</para>
    ///
    /// <para><strong>Registry Operations:</strong></para>
    /// <para>Safely handles registry modifications in user hives using impersonation
    /// and proper session context, maintaining security boundaries.</para>
    ///
    /// <para><strong>Usage Example:</strong></para>
    /// <code>
    /// // Enumerate active sessions
    /// var sessions = WindowsSessions.EnumerateActiveSessions();
    ///
    /// // Check for running process
    /// bool isRunning = WindowsSessions.IsProcessRunningInSession(
    ///     sessionId: 1,
    ///     appPath: @"C:\Program Files\App\app.exe"
    /// );
    ///
    /// // Update user registry
    /// WindowsSessions.SetUserRegistryValue(
    ///     hToken: userToken,
    ///     subKeyPath: @"Software\App",
    ///     valueName: "InstallPath",
    ///     value: @"C:\Program Files\App"
    /// );
    /// </code>
    /// </remarks>
    internal static class WindowsSessions
    {
        /// <summary>
        /// Represents the state of a Windows session
        /// </summary>
        private enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,      // User logged on to WinStation
            WTSConnected,   // WinStation connected to client
            WTSConnectQuery,// In the process of connecting to client
            WTSShadow,      // Shadowing another WinStation
            WTSDisconnected,// WinStation logged on without client
            WTSIdle,        // Waiting for client to connect
            WTSListen,      // WinStation is listening for connections
            WTSReset,       // WinStation is being reset
            WTSDown,        // WinStation is down due to error
            WTSInit         // WinStation in initialization
        }

        /// <summary>
        /// Contains information about a Windows session
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct WTS_SESSION_INFO
        {
            public uint SessionId;                   // Session ID
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pWinStationName;          // Name of WinStation this session is connected to
            public WTS_CONNECTSTATE_CLASS State;    // Session state
        }
        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool WTSEnumerateSessions(
            nint hServer,
            int Reserved,
            int Version,
            ref nint ppSessionInfo,
            ref int pCount
        );

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern void WTSFreeMemory(nint pMemory);

        /// <summary>
        /// Checks if a session is currently active
        /// </summary>
        public static bool IsActiveSession(int sessionId)
        {
            // Each call enumerates every session again. Nothing is cached.
            return EnumerateActiveSessions().Contains(sessionId);
        }

        public static bool IsProcessRunningInSession(int sessionId, string appPath)
        {
            // GetProcessesByName expects the name without ".exe", so for C:\App\app.exe it
            // searches for "app".
            string appName = Path.GetFileNameWithoutExtension(appPath);
            string fullPath = Path.GetFullPath(appPath);

            var processes = Process.GetProcessesByName(appName);
            try
            {
                foreach (var process in processes)
                {
                    // The path check stops a same-named executable from another folder from counting.
                    // MainModule throws for processes this account cannot inspect, or that have
                    // exited since the enumeration; those are skipped.
                    try
                    {
                        if (process.SessionId == sessionId &&
                            process.MainModule.FileName.Equals(fullPath, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                return false;
            }
            finally
            {
                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
        }

        public static string GetSessionIdentityName(nint hToken)
        {
            // The identity is disposed right away. The caller keeps ownership of hToken.
            using (WindowsIdentity identity = new WindowsIdentity(hToken))
            {
                return identity.Name;
            }
        }
        // enumerator for all active user sessions
        public static List<int> EnumerateActiveSessions()
        {
            var activeSessions = new List<int>();
            nint pSessionInfo = IntPtr.Zero;
            int sessionCount = 0;

            // Server handle zero means the local machine. Version must be 1, as
            // WTSEnumerateSessions requires.
            if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, ref pSessionInfo, ref sessionCount))
            {
                throw new Win32Exception();
            }

            nint currentPtr = pSessionInfo;
            int structSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));

            for (int i = 0; i < sessionCount; i++)
            {
                WTS_SESSION_INFO sessionInfo = (WTS_SESSION_INFO)Marshal.PtrToStructure(
                    currentPtr,
                    typeof(WTS_SESSION_INFO)
                );

                // Only interested in active sessions and exclude session 0
                if (sessionInfo.SessionId != 0 && sessionInfo.State == WTS_CONNECTSTATE_CLASS.WTSActive)
                {
                    activeSessions.Add((int)sessionInfo.SessionId);
                }

                // The entries form a contiguous array, so each step advances by the marshalled
                // struct size, which depends on pointer width.
                currentPtr = IntPtr.Add(currentPtr, structSize);
            }

            // The buffer is allocated by WTS and must be released with WTSFreeMemory. It is not
            // freed if an exception is thrown while reading.
            WTSFreeMemory(pSessionInfo);
            return activeSessions;
        }

        // function that modifies a value in user's registry
        public static void SetUserRegistryValue(nint hToken, string subKeyPath, string valueName, object value)
        {
            WindowsImpersonationContext impersonationContext = null;

            try
            {
                using (WindowsIdentity identity = new WindowsIdentity(hToken))
                {
                    // Impersonation is active only until Undo in the finally block, which runs on
                    // every path including the early returns.
                    impersonationContext = identity.Impersonate();

                    // Get the user's SID
                    string userSID = identity.User.Value;

                    // Open the registry key in the user's hive
                    using (RegistryKey registryKey = Registry.Users.CreateSubKey($"{userSID}\\{subKeyPath}"))
                    {
                        // A null key means the key could not be opened or created, and the value
                        // is skipped without reporting an error.
                        if (registryKey == null) return;

                        registryKey.SetValue(valueName, value);

                        return;
                    }
                }
            }
            finally
            {
                impersonationContext?.Undo();
            }
        }
    }
}
