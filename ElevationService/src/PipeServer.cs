using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace ElevationService
{
    /// <summary>
    ///     Named pipe server that installs the certificates sent by the install cert helper
    /// </summary>
    internal class PipeServer : IDisposable
    {
        public const string PipeName = "SelteDorElevationService";

        public PipeServer(Logger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        ///     Serves one client after another until the token is cancelled. Each client sends one
        ///     PipeMessage and gets one back.
        /// </summary>
        public void Serve(CancellationToken token)
        {
            logger.Log("Pipe server listening on {0}", PipeName);
            // A cancelled accept may never complete; disposing the pipe ends it.
            using (token.Register(Dispose))
            {
                try
                {
                    pipe = NewPipe();
                    while (true)
                    {
                        pipe.WaitForConnectionAsync(token).Wait();
                        using (var connected = pipe)
                        {
                            // The next pipe opens before this one closes: closing the last one
                            // would drop a client that is already connecting.
                            pipe = NewPipe();
                            HandleClient(connected);
                        }
                    }
                }
                catch (Exception) when (token.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    logger.Log("Pipe server failed", ex);
                }
            }
            logger.Log("Pipe server stopped");
        }

        private static NamedPipeServerStream NewPipe()
        {
            return new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        private void HandleClient(NamedPipeServerStream connected)
        {
            try
            {
                var request = new PipeMessage();
                request.ReadFromStream(connected);
                var response = new PipeMessage(HandleMessage(request)).Serialize();
                connected.Write(response, 0, response.Length);
                connected.Flush();
            }
            catch (Exception ex)
            {
                // One broken client must not stop the server; the next one is served.
                logger.Log("Pipe connection failed", ex);
            }
        }

        private PipeMessage.MessageType HandleMessage(PipeMessage request)
        {
            if (request.Type != PipeMessage.MessageType.InstallCert)
            {
                logger.Log("Unsupported pipe message type {0}", request.Type);
                return PipeMessage.MessageType.Fail;
            }

            try
            {
                using (var cert = new X509Certificate2(request.Data))
                using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(cert);
                    logger.Log("Installed certificate {0} ({1})", cert.Subject, cert.Thumbprint);
                }
                return PipeMessage.MessageType.Success;
            }
            catch (Exception ex)
            {
                logger.Log("Failed to install certificate", ex);
                EventLogger.WriteToEventLog("Failed to install certificate", ex, EventLogEntryType.Error,
                    EventLogMessageId.CertInstall);
                return PipeMessage.MessageType.Fail;
            }
        }

        /// <summary>
        ///     Closes the pipe that is listening, if any
        /// </summary>
        public void Dispose()
        {
            pipe?.Dispose();
        }

        private NamedPipeServerStream pipe;
        private readonly Logger logger;
    }
}
