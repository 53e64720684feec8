using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace ElevationService
{
    /// <summary>
    ///     Keeps the app running in every active user session, up to a fixed number of starts per
    ///     session
    /// </summary>
    internal class AppSessionSupervisor
    {
        private const int MaxRestartAttempts = 3;
        private static readonly TimeSpan MonitorInterval = TimeSpan.FromSeconds(5);

        public AppSessionSupervisor(Logger logger, Launcher launcher, SessionManager sessionManager)
        {
            this.logger = logger;
            this.launcher = launcher;
            this.sessionManager = sessionManager;
        }

        /// <summary>
        ///     Checks the sessions now and on every interval until the token is cancelled
        /// </summary>
        public async Task StartMonitoringAsync(CancellationToken token)
        {
            logger.Log("App session supervision started");
            while (!token.IsCancellationRequested)
            {
                CheckSessions();
                try
                {
                    await Task.Delay(MonitorInterval, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
            logger.Log("App session supervision stopped");
        }

        internal void CheckSessions()
        {
            try
            {
                sessionManager.UpdateSessions(WindowsSessions.EnumerateActiveSessions());

                foreach (var session in sessionManager.GetActiveSessions())
                {
                    // The session may have ended since the update above.
                    if (!WindowsSessions.IsActiveSession(session.SessionId))
                    {
                        if (!session.HasLoggedSessionBypass)
                        {
                            logger.Log($"Session {session.SessionId} is no longer active, skipping it");
                            session.HasLoggedSessionBypass = true;
                        }
                        continue;
                    }

                    if (WindowsSessions.IsProcessRunningInSession(session.SessionId, Constants.AppExePath))
                    {
                        continue;
                    }

                    if (session.RestartAttempts >= MaxRestartAttempts)
                    {
                        if (!session.HasLoggedFailure)
                        {
                            var message = $"App not running in session {session.SessionId} after {MaxRestartAttempts} starts, giving up";
                            logger.Log(message);
                            EventLogger.WriteToEventLog(message, EventLogEntryType.Error, EventLogMessageId.Generic);
                            session.HasLoggedFailure = true;
                        }
                        continue;
                    }

                    session.RestartAttempts++;
                    launcher.CheckLaunchApp(session.SessionId);
                }
            }
            catch (Exception ex)
            {
                logger.Log("Failed to check user sessions", ex);
            }
        }

        private readonly Logger logger;
        private readonly Launcher launcher;
        private readonly SessionManager sessionManager;
    }
}
