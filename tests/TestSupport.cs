using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using IdentityService;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, the settings file, the pipe name and the environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class TestSupport
    {
        public const string UserPolicy = @"HKEY_CURRENT_USER\SOFTWARE\Policies\SelteDor";
        public const string MachinePolicy = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\SelteDor";
        public const string UserSettings = @"HKEY_CURRENT_USER\SOFTWARE\SelteDor";

        public static string NewTempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "seltedor-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 8000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>Runs the action with the console captured, and gives back what it printed.</summary>
        public static string CaptureConsole(Action action)
        {
            var original = Console.Out;
            var captured = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(captured));
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return captured.ToString();
        }

        /// <summary>Removes every SelteDor policy, and the policy values kept beside the user's settings.</summary>
        public static void ClearPolicies()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Policies\SelteDor", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Policies\SelteDor", false);
            using (var settings = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\SelteDor", true))
            {
                foreach (var name in settings?.GetValueNames().Where(n => n != "EP") ?? Enumerable.Empty<string>())
                {
                    settings.DeleteValue(name);
                }
            }
        }

        /// <summary>What the program using the library does first, as the example does it.</summary>
        public static void PrepareUserSettings()
        {
            RegistryWrapper.PrepRegistryForUserSettings();
            if (EncryptedPreferences.GetEncryptionPassphrase() == null)
            {
                EncryptedPreferences.SetEncryptionPassphrase(Guid.NewGuid().ToString());
            }
        }

        /// <summary>The full-name field of the OS account running the tests.</summary>
        public static string AccountFullName()
        {
            var entry = File.ReadAllLines("/etc/passwd").Select(l => l.Split(':'))
                .First(f => f[0] == Environment.UserName);
            return entry[4].Split(',')[0];
        }

        /// <summary>
        /// A stand-in for the app at Constants.AppExePath under a mapped C: drive. Each run appends
        /// its working folder to out/&lt;user name&gt;. Returns the out folder.
        /// </summary>
        public static string MakeAppStandIn(string root)
        {
            var appDir = Path.Combine(root, "C", "Program Files", "SelteDor");
            var outDir = Path.Combine(root, "out");
            Directory.CreateDirectory(appDir);
            Directory.CreateDirectory(outDir);
            var app = Path.Combine(appDir, Constants.AppExeName);
            File.WriteAllText(app, $"#!/bin/sh\npwd >> \"{outDir}/$(id -un)\"\n");
            Run("chmod", $"755 \"{root}\" \"{app}\"");
            Run("chmod", $"777 \"{outDir}\"");
            Environment.SetEnvironmentVariable("STUB_DRIVE_C", Path.Combine(root, "C"));
            return outDir;
        }

        public static string[] Starts(string outDir, string user)
        {
            var file = Path.Combine(outDir, user);
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }

        public static void WriteSessions(string root, string table)
        {
            var file = Path.Combine(root, "sessions");
            File.WriteAllText(file, table);
            Environment.SetEnvironmentVariable("STUB_WTS_SESSIONS", file);
        }
    }

    /// <summary>Each identity test starts with no policy, an empty identity cache and a passphrase.</summary>
    public abstract class IdentityTestBase : IDisposable
    {
        protected IdentityTestBase()
        {
            TestSupport.ClearPolicies();
            TestSupport.PrepareUserSettings();
            AppSettingsWrapper.ResetIdentity();
            Environment.SetEnvironmentVariable("STUB_DOMAIN", "example.com");
            Environment.SetEnvironmentVariable("STUB_LDAP_PATH", null);
        }

        public virtual void Dispose()
        {
            TestSupport.ClearPolicies();
            AppSettingsWrapper.ResetIdentity();
        }
    }
}
