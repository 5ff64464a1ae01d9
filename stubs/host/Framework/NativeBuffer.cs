// Stand-in for the framework core's unmanaged memory block (Utils.Classes.Data.NativeBuffer):
// the called members only.
using System;
using System.Runtime.InteropServices;

namespace Rewired.Utils.Classes.Data {
    public class NativeBuffer : IDisposable {
        IntPtr pointer;
        int length;

        public NativeBuffer(int length) { Resize(length, false); }

        public IntPtr Pointer { get { return pointer; } }
        public int Length { get { return length; } }

        public void Resize(int newLength, bool keepContents) {
            IntPtr p = newLength > 0 ? Marshal.AllocHGlobal(newLength) : IntPtr.Zero;
            if (newLength > 0) {
                unsafe { new Span<byte>((void*)p, newLength).Clear(); }
                if (keepContents && pointer != IntPtr.Zero) {
                    unsafe { Buffer.MemoryCopy((void*)pointer, (void*)p, newLength, Math.Min(length, newLength)); }
                }
            }
            if (pointer != IntPtr.Zero) Marshal.FreeHGlobal(pointer);
            pointer = p;
            length = newLength;
        }

        public int ReadInt(int offset) { return Marshal.ReadInt32(pointer, offset); }
        public IntPtr GetPointer(int offset) { return pointer + offset; }
        public void Write(uint value, int offset) { Marshal.WriteInt32(pointer, offset, (int)value); }

        public static explicit operator IntPtr(NativeBuffer buffer) { return buffer.pointer; }

        public void Dispose() {
            if (pointer != IntPtr.Zero) Marshal.FreeHGlobal(pointer);
            pointer = IntPtr.Zero;
            length = 0;
        }
    }
}
