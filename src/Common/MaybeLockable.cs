using System;
using System.Threading;

namespace SybeVan.ImageManager.Common
{
    // Holds a Monitor lock on the object given, or nothing when it is null, until disposed.
    public sealed class MaybeLockable : IDisposable
    {
        private readonly object lockObject;

        private MaybeLockable(object lockObject)
        {
            this.lockObject = lockObject;
            if (lockObject != null)
                Monitor.Enter(lockObject);
        }

        public static MaybeLockable Lock(object lockObject)
        {
            return new MaybeLockable(lockObject);
        }

        public void Dispose()
        {
            if (lockObject != null)
                Monitor.Exit(lockObject);
        }
    }
}
