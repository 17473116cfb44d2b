/*
 * Reports whether a file exists at the given path.
 */
using System.IO;

namespace SybeVan.ImageManager.Common
{
    public static class FileOperations
    {
        public static bool Exists(string path)
        {
            return File.Exists(path);
        }
    }
}
