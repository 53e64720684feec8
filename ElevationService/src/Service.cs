using System.ComponentModel;
using System.ServiceProcess;
using System.Threading;

namespace ElevationService
{
    // our root service class, inherits the .NET ServiceBase class
    [DesignerCategory("")]
    public class Service : ServiceBase
    {
        private Thread myPipeServerThread;
        private Thread myWatchConfigsThread;
        private Thread myAppSessionSupervisorThread;

        private CancellationTokenSource cancelTokenSource;
        private Logger logger;
        private SessionManager sessionManager;
        private SecurityDescriptorManager securityDescriptorManager;
        private Launcher launcher;
        private AppSessionSupervisor appSessionSupervisor;

        public Service()
        {
            ServiceName = "SelteDor Elevation Service";
            AutoLog = true;
            CanHandleSessionChangeEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            base.OnStart(args);

            // set up cancellation token
            cancelTokenSource = new CancellationTokenSource();

            // set objects that will be passed into thread config
            logger = new Logger();
            // The logger is created first because every component below takes it. The supervisor
            // depends on both the launcher and the session manager, so it must be built last.
            sessionManager = new SessionManager(logger);
            securityDescriptorManager = new SecurityDescriptorManager(logger);
            launcher = new Launcher(logger, securityDescriptorManager);
            appSessionSupervisor = new AppSessionSupervisor(logger, launcher, sessionManager);

            // The pipe server and config watcher threads share one config object. They share one
            // token, so a single Cancel stops all three threads.
            var threadConfig = new ThreadConfig
            {
                logger = logger,
                token = cancelTokenSource.Token
            };

            // Start the web pipe server
            myPipeServerThread = new Thread(Serve);
            myPipeServerThread.Start(threadConfig);

            // Start the profile config watcher
            myWatchConfigsThread = new Thread(WatchConfigs);
            myWatchConfigsThread.Start(threadConfig);

            // Start the app session supervisor
            myAppSessionSupervisorThread = new Thread(StartAppSessionSupervision);
            // This delegate is an instance method, unlike the other two, because it needs the
            // appSessionSupervisor field set above.
            myAppSessionSupervisorThread.Start(threadConfig);
        }
                
        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            // Unlock is handled as well as logon, so an app that was closed while the session was
            // locked is started again on return.
            if (changeDescription.Reason == SessionChangeReason.SessionLogon ||
                changeDescription.Reason == SessionChangeReason.SessionUnlock)
            {
                logger.Log($"User logged on: {changeDescription.SessionId}");
                // This runs on the service's session-change callback, not on a worker thread. It
                // relies on OnStart having already created the launcher.
                launcher.CheckLaunchApp(changeDescription.SessionId);
            }
        }

        // thread delegate for pipe server thread
        public static void Serve(object param)
        {
            var threadConfig = (ThreadConfig)param;

            // The using block disposes the server when Serve returns after cancellation or throws.
            using (var server = new PipeServer(threadConfig.logger))
            {
                server.Serve(threadConfig.token);
            }
        }

        // thread delegate for config watcher thread
        public static void WatchConfigs(object param)
        {
            var threadConfig = (ThreadConfig)param;

            var watcher = new FirefoxConfigWatcher(threadConfig.logger);
            watcher.Start(threadConfig.token);
        }

        // thread delegate for application supervisor
        public void StartAppSessionSupervision(object param)
        {
            var threadConfig = (ThreadConfig)param;
            // Wait keeps this thread alive until monitoring ends, so the Join in OnStop blocks
            // until the supervisor observes the token.
            appSessionSupervisor.StartMonitoringAsync(threadConfig.token).Wait();
        }
                
        /// <summary>
        /// The order is cancel, then join, then dispose the logger. Disposing first would leave
        /// threads writing to a closed StreamWriter.
        /// </summary>
        protected override void OnStop()
        {
            // cancel the thread using the cancelToken
            cancelTokenSource?.Cancel();

            // wait for the threads to stop gracefully
            myPipeServerThread?.Join();
            myWatchConfigsThread?.Join();
            myAppSessionSupervisorThread?.Join();


            // dispose of logger so StreamWriter closes and file handle is released
            logger?.Dispose();

            base.OnStop();
        }

        private class ThreadConfig
        {
            public CancellationToken token { get; set; }
            public Logger logger { get; set; }
        }
    }
}
