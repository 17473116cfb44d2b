/*
 * Sends each log line to a delegate supplied by the caller instead of to a file, so opening and
 * closing do nothing and the log always reports itself open with no name and no parts.
 */
using System;
using System.Collections.Generic;
using SybeVan.ImageManager.Common;
using Log = SybeVan.ImageManager.Common.Log;

namespace SybeVan.ImageManager.Data.Common
{
    public class CallbackLogger: ILog
    {
        public delegate void LogCallback(string message);
        public LogCallback Callback { get; private set; }

        /// <summary>
        /// A null callback is accepted, and every write is then dropped; the private setter fixes
        /// the callback after construction.
        /// </summary>
        public CallbackLogger(LogCallback l)
        {
            Callback = l;
        }

        #region ILog implementation

        public void Close()
        {
        }

        public IEnumerable<string> GetCommonLogParts()
        {
            yield break;
        }

        public string GetLogFullName()
        {
            return string.Empty;
        }

        public IEnumerable<string> GetLogParts()
        {
            yield break;
        }

        public bool IsOpen()
        {
            return true;
        }

        public void Open(string fileName)
        {
        }

        public Log.DuplicateContext StartDuplicateContext(ref int n)
        {
            throw new NotImplementedException();
        }

        public void Write(string str, bool includeTime = true)
        {
            if (Callback != null)
            {
                // Uses local time, with the month abbreviated by the current culture and a 24-hour
                // clock.
                var timestamp = includeTime ? DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss") : string.Empty;
                // Without a timestamp the text passes through unchanged, with no leading space.
                var message = string.IsNullOrEmpty(timestamp) ? str : timestamp + " " + str;
                Callback(message);
            }
        }

        public void Write(bool includeTime, string fmt, params object[] fmtargs)
        {
            if (Callback != null)
            {
                // Formats first, then defers to the other overload for the timestamp.
                Write(string.Format(fmt, fmtargs), includeTime);
            }
        }

        #endregion
    }
}
