using System;
using System.Diagnostics;

namespace SolneRo.GDSUtilities
{
    /// <summary>
    /// Writes the entries of GDSUpdate and of the service to the Application event log, all
    /// under one source.
    /// </summary>
    public static class BriderexEventLog
    {
        private const string sourceName = "Briderex GDS";

        public static void WriteInfo(string message)
        {
            EventLog.WriteEntry(sourceName, message, EventLogEntryType.Information);
        }

        public static void WriteError(string message)
        {
            EventLog.WriteEntry(sourceName, message, EventLogEntryType.Error);
        }
    }
}
