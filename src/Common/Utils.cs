/*
 * Reports whether the current process runs as 64-bit.
 */
using System;

namespace SybeVan.ImageManager.Common
{
    public static class Utils
    {
        public static bool Is64BitProcess { get { return Environment.Is64BitProcess; } }
    }
}
