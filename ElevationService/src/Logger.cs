using System;
using System.Diagnostics;
using System.IO;

namespace ElevationService
{
    /// <summary>
    ///     Simple logger class
    /// </summary>
    internal class Logger : IDisposable
    {
        /// <summary>
        /// <c>Logger</c> constructor. Creates a log file that can be used by this Logger instance
        /// </summary>
        public Logger()
        {
            // don't create a log file if the service debug log policy is not present
            // or is present but empty
            var logFileDir = "";
            // The path stays empty if the read throws, so a failed policy read only disables file
            // logging and never stops the service from starting.
            try
            {
                logFileDir = RegistryWrapper.ReadStringPolicy(RegistryWrapper.PolicyValueName.ServiceDebugLogPath,
                    "");
            }
            catch (Exception ex)
            {
                EventLogger.WriteToEventLog("Failed to read ServiceDebugLogPath registry value", ex,
                    EventLogEntryType.Warning, EventLogMessageId.Generic);
            }

            // An empty path means file logging is off. The writer then stays null and Log writes
            // only to the console.
            if (logFileDir != "")
            {
                // The start timestamp in the name gives each service start its own file, for
                // example seltedor_elevation_service_20240131093000.log, so an earlier run's log is
                // never overwritten.
                var logFileName = string.Format("seltedor_elevation_service_{0}.log",
                    DateTime.Now.ToString("yyyyMMddHHmmss"));
                var logFilePath = Path.Combine(logFileDir, logFileName);

                try
                {
                    // The directory is created first because StreamWriter cannot create missing
                    // folders. CreateDirectory does nothing if the folder already exists.
                    Directory.CreateDirectory(logFileDir);
                    writer = new StreamWriter(logFilePath);
                    EventLogger.WriteToEventLog("Writing logs to " + logFilePath, EventLogEntryType.Information,
                        EventLogMessageId.Generic);
                }
                catch (Exception ex)
                {
                    // A bad or unwritable path is reported to the event log and the service
                    // carries on without a file.
                    EventLogger.WriteToEventLog("Failed to create log file " + logFilePath, ex,
                        EventLogEntryType.Warning, EventLogMessageId.Generic);
                }
            }
        }

        /// <summary>
        ///     Dispose of the StreamWriter
        /// </summary>
        public void Dispose()
        {
            // The writer is null when file logging was never enabled, hence the null-conditional
            // call.
            writer?.Dispose();
        }

        /// <summary>
        ///     Logs a message by printing a nicely formatted date and then the message in question, and also flushes the
        ///     output
        /// </summary>
        /// <param name="_message">the message to log</param>
        /// <param name="args">object for message format</param>
        public void Log(string _message, params object[] args)
        {
            // add timestamp. The message is a composite format string only when args are given,
            // so literal braces in a plain message are written as they are.
            var message = DateTime.Now.ToString("yyyy-MM-dd--HH-mm-ss") + ": " +
                          (args.Length == 0 ? _message : string.Format(_message, args));

            // we want to make sure that two logging events don't happen on the same line at the same time.
            lock (this)
            {
                Console.WriteLine(message);

                if (writer != null)
                {
                    // The file gets the same formatted line as the console, under the same lock,
                    // so lines from different threads never interleave.
                    writer.WriteLine(message);

                    // write output out right away
                    writer.Flush();
                }
            }
        }

        /// <summary>
        ///     Helper method to log message bundled with exception with serviceLogger.
        /// </summary>
        /// <param name="message">the message to log</param>
        /// <param name="ex">the exception that encased message</param>
        public void Log(string message, Exception ex)
        {
            // The text is passed as an argument, not as the format, so braces inside the message
            // or the exception text are not parsed as placeholders.
            Log("{0}: {1}", message, ex);
        }

        // file to write output to, optional, if it's not null, everything gets written to it, is only null if registry
        // policy value for custom log path not present or empty
        private StreamWriter writer;
    } // class Logger
}
