/*
 * Enumerates two operation kinds, AlienRestore and BareMetal.
 */
namespace SybeVan.ImageManager.Common.Win32
{
    public enum HeadStartOperation
    {
        AlienRestore,
        BareMetal
    }
}
