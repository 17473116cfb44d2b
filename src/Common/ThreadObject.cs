/*
 * Extends a log client with a fixed path, a settable stopping flag and a private lock object,
 * created per instance and exposed as DbLock.
 */
namespace SybeVan.ImageManager.Common
{
    public class ThreadObject : LogClient
    {
        public delegate bool StopCallbackFunc();

        private readonly object dbLock = new object();

        public ThreadObject(string fullPath, ILog log, LoggingLevel level) : base(log, level)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; private set; }
        public bool IsStopping { get; set; }
        public object DbLock { get { return dbLock; } }
    }
}
