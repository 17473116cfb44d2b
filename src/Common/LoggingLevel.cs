/*
 * Orders logging levels; LogUt compares them numerically, so declaration order matters.
 */
namespace SybeVan.ImageManager.Common
{
    public enum LoggingLevel
    {
        Off,
        Normal,
        Detailed
    }
}
