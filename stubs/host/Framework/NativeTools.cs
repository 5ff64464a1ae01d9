// Stand-in for the framework core's native memory helpers.
namespace Rewired.Utils {
    public static class NativeTools {
        public static unsafe void CopyMemory(System.IntPtr source, System.IntPtr destination, int sourceOffset, int destinationOffset, int length, bool unused) {
            System.Buffer.MemoryCopy((byte*)source + sourceOffset, (byte*)destination + destinationOffset, length, length);
        }
    }
}
