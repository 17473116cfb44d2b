/*
 * Declares a log that is opened on a file name, written with optional timestamps as plain text or
 * format strings, and closed.
 */
using System.Collections.Generic;

namespace SybeVan.ImageManager.Common
{
    public interface ILog
    {
        void Close();
        IEnumerable<string> GetCommonLogParts();
        string GetLogFullName();
        IEnumerable<string> GetLogParts();
        bool IsOpen();
        void Open(string fileName);
        Log.DuplicateContext StartDuplicateContext(ref int n);
        void Write(string str, bool includeTime = true);
        void Write(bool includeTime, string fmt, params object[] fmtargs);
    }
}
