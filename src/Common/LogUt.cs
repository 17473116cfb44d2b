/*
 * Writes to a client's log only when the client and its log exist and its level is high enough:
 * plain writes need Normal, detail writes need Detailed. The exception helpers build a single
 * Normal-level line.
 */
using System;

namespace SybeVan.ImageManager.Common
{
    public static class LogUt
    {
        public static void Write(LogClient client, bool includeTime, string fmt, params object[] fmtargs)
        {
            if (IsOn(client, LoggingLevel.Normal))
                client.Log.Write(includeTime, fmt, fmtargs);
        }

        public static void Write(LogClient client, string str, bool includeTime)
        {
            if (IsOn(client, LoggingLevel.Normal))
                client.Log.Write(str, includeTime);
        }

        public static void WriteDetail(LogClient client, bool includeTime, string fmt, params object[] fmtargs)
        {
            if (IsOn(client, LoggingLevel.Detailed))
                client.Log.Write(includeTime, fmt, fmtargs);
        }

        public static void WriteDetail(LogClient client, string str, bool includeTime)
        {
            if (IsOn(client, LoggingLevel.Detailed))
                client.Log.Write(str, includeTime);
        }

        public static void LogException(LogClient client, Exception ex, string message = null)
        {
            // For the message "Saving" and an IOException saying "disk full" this yields "Saving
            // IOException: disk full"; without a message the line starts at the type name.
            Write(client, true, "{0}{1}: {2}", message == null ? string.Empty : message + " ", ex.GetType().Name, ex.Message);
        }

        public static void LogExceptionFmt(LogClient client, Exception ex, string fmt, params object[] fmtargs)
        {
            // The format is expanded before the level check, so it runs even when logging is off.
            LogException(client, ex, string.Format(fmt, fmtargs));
        }

        private static bool IsOn(LogClient client, LoggingLevel level)
        {
            // A null client or log counts as off rather than throwing; levels compare by enum
            // order, so Detailed also passes Normal checks.
            return client != null && client.Log != null && client.LoggingLevel >= level;
        }
    }
}
