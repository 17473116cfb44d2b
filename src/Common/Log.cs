/*
 * Holds only an empty nested context type, which ILog's StartDuplicateContext returns.
 */
namespace SybeVan.ImageManager.Common
{
    public class Log
    {
        public class DuplicateContext
        {
        }
    }
}
