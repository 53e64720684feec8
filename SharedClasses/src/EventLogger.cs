/*
 * Writes messages to the Windows Application event log under a fixed source, echoes each one to
 * the console, and never throws to the caller.
 */
using System;
using System.Diagnostics;

public class EventLogger
{
    private const string EVENT_SOURCE_NAME = "SelteDor";

    public static void WriteToEventLog(string message, EventLogEntryType type, EventLogMessageId messageId)
    {
        try
        {
            Console.WriteLine($"Writing to event log (type={type}, messageId={messageId}): {message}");

            using (EventLog eventLog = new EventLog())
            {
                eventLog.Log = "Application";
                // A missing source is not created here. The throw is caught below, so the entry is
                // only printed to the console.
                if (!EventLog.SourceExists(EVENT_SOURCE_NAME))
                {
                    throw new Exception("Event source SelteDor does not exist");
                }

                eventLog.Source = EVENT_SOURCE_NAME;
                // The enum value becomes the event ID, so Generic gives 100.
                eventLog.WriteEntry(message, type, (int)messageId);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Failed to write to event log: {0}", e.Message);
        }
    }

    /// <summary>
    /// Appends the exception's full ToString text, including the stack trace, after a colon.
    /// Defaults to an Error entry with the Generic ID.
    /// </summary>
    public static void WriteToEventLog(string message, Exception ex, EventLogEntryType entryType = EventLogEntryType.Error, EventLogMessageId messageId = EventLogMessageId.Generic)
    {
        WriteToEventLog($"{message}: {ex}", entryType, messageId);
    }
}

public enum EventLogMessageId
{
    // Generic message ids start at 100

    _ = 1,
    Generic = 100,
    CertInstall = 101,
    ProxyConfigure = 102,
    AppConfigurationRead = 103,
    AppConfigurationDelete = 104,
    AppConfigurationClean = 105,
    ProtectProcess = 106,
}
