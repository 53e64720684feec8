using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ElevationService.Properties;
using Microsoft.Win32;

namespace ElevationService
{
    /// <summary>
    ///     Keeps Firefox's autoconfig files in its install folder, so Firefox trusts the root
    ///     certificates the pipe server installs
    /// </summary>
    internal class FirefoxConfigWatcher
    {
        // Written by Firefox's installer; its Path value is the install folder.
        private const string FirefoxAppPathKey =
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\firefox.exe";
        private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(5);

        public FirefoxConfigWatcher(Logger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        ///     Checks the files now and on every interval, and returns when the token is cancelled
        /// </summary>
        public void Start(CancellationToken token)
        {
            do
            {
                CheckConfigs();
            } while (!token.WaitHandle.WaitOne(CheckInterval));
        }

        private void CheckConfigs()
        {
            try
            {
                var installDir = Registry.GetValue(FirefoxAppPathKey, "Path", null) as string;
                if (string.IsNullOrEmpty(installDir))
                {
                    // Reported once, not on every interval, until Firefox shows up.
                    if (!reportedMissing)
                    {
                        Report("No Firefox installation found in " + FirefoxAppPathKey, null);
                        reportedMissing = true;
                    }
                    return;
                }
                reportedMissing = false;

                WriteIfChanged(Path.Combine(installDir, "defaults", "pref", "autoconfig.js"),
                    Encoding.UTF8.GetBytes(Resources.ggapp_autoconfig));
                WriteIfChanged(Path.Combine(installDir, "ggapp.cfg"), Resources.ggapp_config);
            }
            catch (Exception ex)
            {
                Report("Failed to write Firefox config", ex);
            }
        }

        private void WriteIfChanged(string path, byte[] content)
        {
            if (File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(content))
            {
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
            logger.Log("Wrote Firefox config {0}", path);
        }

        private void Report(string message, Exception ex)
        {
            if (ex == null)
            {
                logger.Log(message);
                EventLogger.WriteToEventLog(message, EventLogEntryType.Warning, EventLogMessageId.ProxyConfigure);
            }
            else
            {
                logger.Log(message, ex);
                EventLogger.WriteToEventLog(message, ex, EventLogEntryType.Error, EventLogMessageId.ProxyConfigure);
            }
        }

        private bool reportedMissing;
        private readonly Logger logger;
    }
}
