using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using ElevationService;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class ElevationServiceTests : IDisposable
    {
        private readonly string root = TestSupport.NewTempDir();

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\firefox.exe", false);
            Environment.SetEnvironmentVariable("STUB_WTS_SESSIONS", null);
            Environment.SetEnvironmentVariable("STUB_DRIVE_C", null);
        }

        /// <summary>What the service host does: start, deliver session changes, stop.</summary>
        private class HostedService : Service
        {
            public void Start() => OnStart(new string[0]);

            public void Stop() => OnStop();

            public void SessionChange(SessionChangeReason reason, int sessionId) => OnSessionChange(
                (SessionChangeDescription)Activator.CreateInstance(typeof(SessionChangeDescription),
                    BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { reason, sessionId }, null));

            public Thread[] Threads => new[] { "myPipeServerThread", "myWatchConfigsThread", "myAppSessionSupervisorThread" }
                .Select(name => (Thread)typeof(Service).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this))
                .ToArray();
        }

        private static PipeMessage Send(PipeMessage request)
        {
            using (var client = new NamedPipeClientStream(".", PipeServer.PipeName, PipeDirection.InOut))
            {
                client.Connect(5000);
                var bytes = request.Serialize();
                client.Write(bytes, 0, bytes.Length);
                var response = new PipeMessage();
                response.ReadFromStream(client);
                return response;
            }
        }

        [Fact]
        public void PipeServer_InstallsCertificateInMachineRoot_AndKeepsServingAfterGarbage()
        {
            var certFile = Path.Combine(root, "cert.der");
            TestSupport.Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {root}/key.pem -outform DER -out {certFile} -subj /CN=SelteDorPipeTest -days 1");
            var cert = new X509Certificate2(certFile);
            var cancel = new CancellationTokenSource();
            var serverThread = new Thread(() =>
            {
                using (var server = new PipeServer(new Logger())) { server.Serve(cancel.Token); }
            });
            serverThread.Start();
            try
            {
                Assert.Equal(PipeMessage.MessageType.Fail,
                    Send(new PipeMessage(PipeMessage.MessageType.InstallCert, new byte[] { 1, 2, 3 })).Type);
                Assert.Equal(PipeMessage.MessageType.Fail, Send(new PipeMessage(PipeMessage.MessageType.Success)).Type);
                Assert.Equal(PipeMessage.MessageType.Success,
                    Send(new PipeMessage(PipeMessage.MessageType.InstallCert, cert.RawData)).Type);

                using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    Assert.Contains(store.Certificates.Cast<X509Certificate2>(), c => c.Thumbprint == cert.Thumbprint);
                    store.Remove(cert);
                }
            }
            finally
            {
                cancel.Cancel();
                Assert.True(serverThread.Join(5000), "Serve did not return after cancel");
            }
        }

        [Fact]
        public void PipeMessage_RoundTrips_AndRejectsShortHeaderAndOversizedData()
        {
            using (var server = new AnonymousPipeServerStream(PipeDirection.Out))
            using (var client = new AnonymousPipeClientStream(PipeDirection.In, server.ClientSafePipeHandle))
            {
                var bytes = new PipeMessage(PipeMessage.MessageType.InstallCert, new byte[] { 7, 8, 9 }).Serialize();
                server.Write(bytes, 0, bytes.Length);
                var read = new PipeMessage();
                read.ReadFromStream(client);
                Assert.Equal(PipeMessage.MessageType.InstallCert, read.Type);
                Assert.Equal(new byte[] { 7, 8, 9 }, read.Data);

                server.Write(new byte[] { 1, 0 }, 0, 2);
                server.Dispose();
                Assert.Throws<IOException>(() => new PipeMessage().ReadFromStream(client));
            }
            Assert.Throws<IOException>(() =>
                new PipeMessage(PipeMessage.MessageType.InstallCert, new byte[ushort.MaxValue + 1]).Serialize());
        }

        [Fact]
        public void FirefoxConfigWatcher_WritesTheResources_AndPutsThemBack()
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\firefox.exe", "Path", root);
            var autoconfig = Path.Combine(root, "defaults", "pref", "autoconfig.js");
            var config = Path.Combine(root, "ggapp.cfg");
            var expectedAutoconfig = System.Text.Encoding.UTF8.GetBytes(ElevationService.Properties.Resources.ggapp_autoconfig);
            var expectedConfig = ElevationService.Properties.Resources.ggapp_config;
            Func<bool> inPlace = () => File.Exists(autoconfig) && File.Exists(config) &&
                                       File.ReadAllBytes(autoconfig).SequenceEqual(expectedAutoconfig) &&
                                       File.ReadAllBytes(config).SequenceEqual(expectedConfig);
            var cancel = new CancellationTokenSource();
            var watcher = new Thread(() => new FirefoxConfigWatcher(new Logger()).Start(cancel.Token));
            watcher.Start();
            try
            {
                Assert.True(TestSupport.WaitFor(inPlace));
                Assert.Contains("security.enterprise_roots.enabled", File.ReadAllText(config));
                File.Delete(autoconfig);
                File.WriteAllText(config, "// changed");
                Assert.True(TestSupport.WaitFor(inPlace));
            }
            finally
            {
                cancel.Cancel();
                Assert.True(watcher.Join(2000), "Start did not return after cancel");
            }
        }

        [Fact]
        public void Service_OnLogon_StartsAppAsTheSessionUser_AndLogsUnknownSession()
        {
            var outDir = TestSupport.MakeAppStandIn(root);
            // Disconnected, so the supervisor leaves the session alone and only the logon starts the app.
            TestSupport.WriteSessions(root, "2 Disconnected nobody\n");
            var service = new HostedService();
            service.Start();
            try
            {
                service.SessionChange(SessionChangeReason.SessionLogon, 2);
                Assert.True(TestSupport.WaitFor(() => TestSupport.Starts(outDir, "nobody").Length == 1));
                Assert.Equal(Path.Combine(root, "C", "Program Files", "SelteDor"), TestSupport.Starts(outDir, "nobody")[0]);

                var output = TestSupport.CaptureConsole(() => service.SessionChange(SessionChangeReason.SessionLogon, 9));
                Assert.Contains("Failed to launch app in session 9", output);
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void Service_StartRunsThreeThreads_StopEndsThemAll()
        {
            TestSupport.WriteSessions(root, "");
            var service = new HostedService();
            service.Start();
            Assert.All(service.Threads, thread => Assert.True(thread.IsAlive));
            var stopping = new Thread(service.Stop);
            stopping.Start();
            Assert.True(stopping.Join(5000), "OnStop did not return");
            Assert.All(service.Threads, thread => Assert.False(thread.IsAlive));
        }

        [Fact]
        public void ProtectedSecurityAttributes_AllowSystemAndAdministratorsFirst_ThenDenyUsers()
        {
            var protection = new SecurityDescriptorManager(new Logger()).CreateProtectedSecurityAttributes();
            Assert.True(protection.HasValue);
            try
            {
                var descriptor = protection.Value.Attributes.lpSecurityDescriptor;
                Assert.Equal(1, Marshal.ReadByte(descriptor)); // revision
                Assert.Equal(0x0004, Marshal.ReadInt16(descriptor, 2) & 0x0004); // SE_DACL_PRESENT
                var acl = Marshal.ReadIntPtr(descriptor, 4 * IntPtr.Size); // after the header, Owner, Group and Sacl
                Assert.Equal(3, Marshal.ReadInt16(acl, 4));

                var aces = new (byte Type, string Sid)[3];
                var ace = acl + 8;
                for (var i = 0; i < 3; i++)
                {
                    var size = Marshal.ReadInt16(ace, 2);
                    var sid = new byte[size - 8];
                    Marshal.Copy(ace + 8, sid, 0, sid.Length);
                    aces[i] = (Marshal.ReadByte(ace), new SecurityIdentifier(sid, 0).Value);
                    ace += size;
                }
                // Administrators and SYSTEM are members of Users too, so their allow ACEs must come first.
                Assert.Equal(new[] { ((byte)0, "S-1-5-18"), ((byte)0, "S-1-5-32-544"), ((byte)1, "S-1-5-32-545") }, aces);
            }
            finally
            {
                protection.Value.Descriptor.Dispose();
            }
        }

        [Fact]
        public void IsProcessRunningInSession_MatchesTheExecutablesFullPath()
        {
            // Mono names its own processes after their assembly, so a native program stands in.
            using (var sleep = System.Diagnostics.Process.Start("sleep", "30"))
            {
                try
                {
                    // Process.Start can return before the child has exec'd, while it is still Mono.
                    Assert.True(TestSupport.WaitFor(() => System.Diagnostics.Process.GetProcessById(sleep.Id).ProcessName == "sleep"));
                    var path = System.Diagnostics.Process.GetProcessById(sleep.Id).MainModule.FileName;
                    Assert.True(WindowsSessions.IsProcessRunningInSession(0, path));
                    Assert.False(WindowsSessions.IsProcessRunningInSession(0, Path.Combine(root, Path.GetFileName(path))));
                }
                finally
                {
                    sleep.Kill();
                }
            }
        }

        [Fact]
        public void Supervisor_StartsAppInEverySession_DropsEndedOnes_AndGivesUpOnceAtTheCap()
        {
            var outDir = TestSupport.MakeAppStandIn(root);
            TestSupport.WriteSessions(root, "2 Active nobody\n3 Active daemon\n");
            var logger = new Logger();
            var sessionManager = new SessionManager(logger);
            var supervisor = new AppSessionSupervisor(logger,
                new Launcher(logger, new SecurityDescriptorManager(logger)), sessionManager);

            supervisor.CheckSessions();
            Assert.True(TestSupport.WaitFor(() =>
                TestSupport.Starts(outDir, "nobody").Length == 1 && TestSupport.Starts(outDir, "daemon").Length == 1));

            TestSupport.WriteSessions(root, "2 Active nobody\n");
            var output = TestSupport.CaptureConsole(() =>
            {
                for (var i = 0; i < 5; i++)
                {
                    supervisor.CheckSessions();
                }
            });
            Assert.Equal(new[] { 2 }, sessionManager.GetActiveSessions().Select(s => s.SessionId));
            // Mono never reports the app in its session, so every round starts it until the cap of three.
            Assert.True(TestSupport.WaitFor(() => TestSupport.Starts(outDir, "nobody").Length == 3));
            Assert.Single(TestSupport.Starts(outDir, "daemon"));
            Assert.Single(output.Split('\n'), line => line.StartsWith("Writing to event log") && line.Contains("giving up"));
        }

        [Fact]
        public void Supervisor_LogsAMissingSessionTable_AndGoesOn()
        {
            Environment.SetEnvironmentVariable("STUB_WTS_SESSIONS", Path.Combine(root, "none"));
            var logger = new Logger();
            var supervisor = new AppSessionSupervisor(logger,
                new Launcher(logger, new SecurityDescriptorManager(logger)), new SessionManager(logger));
            Assert.Contains("Failed to check user sessions", TestSupport.CaptureConsole(supervisor.CheckSessions));
        }

        [Fact]
        public void Logger_WritesAPlainMessageWithBracesAsItIs_AndFormatsOnlyWithArguments()
        {
            var output = TestSupport.CaptureConsole(() =>
            {
                var logger = new Logger();
                logger.Log("Config {not a placeholder}");
                logger.Log("Session {0}", 2);
            });
            Assert.Contains(": Config {not a placeholder}", output);
            Assert.Contains(": Session 2", output);
        }

        [Fact]
        public void SessionManager_RemovesEndedSessions_AndKeepsTheRestartCountOfOthers()
        {
            var manager = new SessionManager(new Logger());
            manager.UpdateSessions(new System.Collections.Generic.List<int> { 2, 3, 3 });
            manager.GetActiveSessions().Single(s => s.SessionId == 3).RestartAttempts = 2;
            manager.UpdateSessions(new System.Collections.Generic.List<int> { 3, 4 });
            var sessions = manager.GetActiveSessions().OrderBy(s => s.SessionId).ToList();
            Assert.Equal(new[] { 3, 4 }, sessions.Select(s => s.SessionId));
            Assert.Equal(new[] { 2, 0 }, sessions.Select(s => s.RestartAttempts));
        }
    }
}
