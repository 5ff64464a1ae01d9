// Stand-in for the framework core's spin lock: Lock() takes it and the returned object's Dispose frees it.
using System.Threading;

namespace Rewired.Utils.Classes.Utility {
    public sealed class SpinLock {
        private int taken;

        public Releaser Lock() {
            while (Interlocked.CompareExchange(ref taken, 1, 0) != 0) Thread.SpinWait(1);
            return new Releaser(this);
        }

        public struct Releaser : System.IDisposable {
            private readonly SpinLock owner;
            public Releaser(SpinLock owner) { this.owner = owner; }
            public void Dispose() { Volatile.Write(ref owner.taken, 0); }
        }
    }
}
