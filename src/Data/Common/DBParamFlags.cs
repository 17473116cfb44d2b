/*
 * Bit flags recording whether a source, a destination, or both are present.
 */
namespace SybeVan.ImageManager.Data.Common
{
    using System;

    [Flags]
    public enum DBParamFlags : int
    {
        None = 0,

        SrcPresent = 1,

        /// <summary>
        /// Combined with SrcPresent this gives 3, meaning both are present.
        /// </summary>
        DstPresent = 2,
    }
}
