/*
 * A bit-flag set where None is 0 and the single flag uses bit 0.
 */
using System;

namespace TivaCUpdater.Updater.Data
{
    [Flags]
    public enum ProdCodeAttr
    {
        None = 0,
        IgnoreWhenConflictingProductCodes = 1 << 0,
    }
}
