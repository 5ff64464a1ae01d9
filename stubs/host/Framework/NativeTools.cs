// Stand-in for the framework core's native memory helpers (Utils.NativeTools): the called
// members only.
using System;

namespace Rewired.Utils {
    public static class NativeTools {
        public static unsafe void CopyMemory(IntPtr source, IntPtr destination, int sourceOffset, int destinationOffset, int length, bool overlapSafe) {
            Buffer.MemoryCopy((byte*)source + sourceOffset, (byte*)destination + destinationOffset, length, length);
        }
    }
}
