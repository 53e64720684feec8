using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ElevationService
{
    /// <summary>
    ///     Starts the desktop app in a user's session, as that user, with process protection
    /// </summary>
    internal class Launcher
    {
        public Launcher(Logger logger, SecurityDescriptorManager securityDescriptorManager)
        {
            this.logger = logger;
            this.securityDescriptorManager = securityDescriptorManager;
        }

        /// <summary>
        ///     Starts the app in the session unless it already runs there
        /// </summary>
        public void CheckLaunchApp(int sessionId)
        {
            try
            {
                if (!WindowsSessions.IsProcessRunningInSession(sessionId, Constants.AppExePath))
                {
                    LaunchApp(sessionId);
                }
            }
            catch (Exception ex)
            {
                logger.Log($"Failed to launch app in session {sessionId}", ex);
                EventLogger.WriteToEventLog($"Failed to launch app in session {sessionId}", ex);
            }
        }

        private void LaunchApp(int sessionId)
        {
            if (!WTSQueryUserToken((uint)sessionId, out var userToken))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var protection = securityDescriptorManager.CreateProtectedSecurityAttributes();
            try
            {
                logger.Log($"Launching app in session {sessionId} for {WindowsSessions.GetSessionIdentityName(userToken)}");

                // A null descriptor gives the process the default security of the user's token.
                var processAttributes = new SecurityDescriptorManager.SECURITY_ATTRIBUTES
                {
                    nLength = Marshal.SizeOf(typeof(SecurityDescriptorManager.SECURITY_ATTRIBUTES))
                };
                if (protection.HasValue)
                {
                    processAttributes = protection.Value.Attributes;
                }
                else
                {
                    logger.Log("No process protection available, starting the app without it");
                }

                var startupInfo = new STARTUPINFO
                {
                    cb = Marshal.SizeOf(typeof(STARTUPINFO)),
                    lpDesktop = @"winsta0\default"
                };
                if (!CreateProcessAsUser(userToken, Constants.AppExePath, null, ref processAttributes, IntPtr.Zero,
                        false, 0, IntPtr.Zero, Constants.InstallDir, ref startupInfo, out var processInfo))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                CloseHandle(processInfo.hThread);
                CloseHandle(processInfo.hProcess);
                logger.Log($"Started app in session {sessionId}, process id {processInfo.dwProcessId}");
            }
            finally
            {
                // The descriptor must outlive CreateProcessAsUser, which reads it.
                protection?.Descriptor.Dispose();
                CloseHandle(userToken);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine,
            ref SecurityDescriptorManager.SECURITY_ATTRIBUTES lpProcessAttributes, IntPtr lpThreadAttributes,
            bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory,
            ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        private readonly Logger logger;
        private readonly SecurityDescriptorManager securityDescriptorManager;
    }
}
