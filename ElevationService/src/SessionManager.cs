using System.Collections.Generic;
using System.Linq;

namespace ElevationService
{
    /// <summary>
    ///     Manages session state and lifecycle for application monitoring
    /// </summary>
    internal class SessionManager
    {
        public SessionManager(Logger logger)
        {
            this.logger = logger;
            sessionMonitors = new Dictionary<int, SessionMonitor>();
        }

        /// <summary>
        ///     Updates the list of tracked sessions, removing inactive ones and adding new ones
        /// </summary>
        /// <param name="activeSessions">Current list of active session IDs</param>
        public void UpdateSessions(List<int> activeSessions)
        {
            // One lock covers both removal and insertion, so GetActiveSessions never sees a
            // half-updated dictionary.
            lock (sessionLock)
            {
                // The HashSet gives constant-time lookups and ignores duplicate IDs in the input.
                var currentSessions = new HashSet<int>(activeSessions);

                // Remove sessions that are no longer active
                foreach (var sessionId in sessionMonitors.Keys.Where(id => !currentSessions.Contains(id)).ToList())
                {
                    sessionMonitors.Remove(sessionId);
                }

                // Add new sessions or update existing ones
                foreach (var sessionId in activeSessions)
                {
                    // Existing monitors are left untouched so their RestartAttempts and
                    // logged-once flags survive between updates. Only new IDs start from zero.
                    if (!sessionMonitors.ContainsKey(sessionId))
                    {
                        sessionMonitors[sessionId] = new SessionMonitor
                        {
                            SessionId = sessionId,
                            RestartAttempts = 0,
                            IsActive = true,
                            HasLoggedFailure = false,
                            HasLoggedSessionBypass = false
                        };
                    }
                }
            }
        }

        /// <summary>
        ///     Gets a list of all currently active sessions
        /// </summary>
        /// <returns>List of active SessionMonitor instances</returns>
        public List<SessionMonitor> GetActiveSessions()
        {
            lock (sessionLock)
            {
                // The list is a new copy, but its SessionMonitor objects are shared, so callers
                // changing them affect the tracked state.
                return sessionMonitors.Values.Where(s => s.IsActive).ToList();
            }
        }

        private readonly Dictionary<int, SessionMonitor> sessionMonitors;
        private readonly Logger logger;
        private readonly object sessionLock = new object();
    }

    /// <summary>
    ///     Represents the state and monitoring data for a single user session
    /// </summary>
    internal class SessionMonitor
    {
        public int SessionId { get; set; }
        public int RestartAttempts { get; set; }
        public bool IsActive { get; set; }
        public bool HasLoggedFailure { get; set; }
        public bool HasLoggedSessionBypass { get; set; }
    }
}
