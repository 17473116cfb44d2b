/*
 * Carries a log and its level, set at construction or later via SetLogger; LogUt reads both to
 * decide whether to write.
 */
namespace SybeVan.ImageManager.Common
{
    public class LogClient
    {
        public LogClient()
        {
        }

        public LogClient(ILog log, LoggingLevel level)
        {
            SetLogger(log, level);
        }

        public ILog Log { get; private set; }
        public LoggingLevel LoggingLevel { get; private set; }

        public void SetLogger(ILog log, LoggingLevel level)
        {
            Log = log;
            LoggingLevel = level;
        }
    }
}
