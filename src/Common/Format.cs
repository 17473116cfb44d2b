/*
 * Renders a byte count with up to two decimals, dividing by 1024 until it is below 1024 or the
 * unit reaches TB.
 */
using System;
using System.Globalization;

namespace SybeVan.ImageManager.Common
{
    public static class Format
    {
        private static readonly string[] units = { "B", "KB", "MB", "GB", "TB" };

        public static string ByteSize(long bytes)
        {
            double size = bytes;
            var unit = 0;
            // Math.Abs lets negative counts scale too; 1536 becomes 1.5 KB.
            while (Math.Abs(size) >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return string.Format(CultureInfo.InvariantCulture, "{0:0.##} {1}", size, units[unit]);
        }
    }
}
