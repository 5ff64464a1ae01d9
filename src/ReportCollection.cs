using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// Keeps copies of raw input data blocks (device descriptions and reports) in unmanaged memory, so a
/// record can hand out a pointer to its data after the message that carried it is gone. A handle names
/// one stored block and its length.
/// </summary>
internal class ReportCollection : IDisposable
{
    public int maxBlockLength = 4096;

    private readonly List<IntPtr> blocks = new List<IntPtr>();

    public struct CollectionHandle
    {
        public int index;
        public int descriptionLength;

        /// <summary>
        /// Names no block: index -1, length 0.
        /// </summary>
        public static CollectionHandle Empty
        {
            get { return new CollectionHandle { index = -1, descriptionLength = 0 }; }
        }
    }

    /// <summary>
    /// Copies length bytes from source into a new block.
    /// </summary>
    public bool TryStoreCopy(IntPtr source, int length, out CollectionHandle handle)
    {
        handle = CollectionHandle.Empty;
        if (source == IntPtr.Zero || length <= 0)
        {
            return false;
        }
        IntPtr block = Marshal.AllocHGlobal(length);
        unsafe
        {
            Buffer.MemoryCopy((void*)source, (void*)block, length, length);
        }
        blocks.Add(block);
        handle.index = blocks.Count - 1;
        handle.descriptionLength = length;
        return true;
    }

    public bool TryGetDataPointer(CollectionHandle handle, out IntPtr pointer)
    {
        pointer = IntPtr.Zero;
        if (handle.index < 0 || handle.index >= blocks.Count)
        {
            return false;
        }
        pointer = blocks[handle.index];
        return pointer != IntPtr.Zero;
    }

    public IntPtr GetDataPointer(CollectionHandle handle)
    {
        IntPtr pointer;
        return TryGetDataPointer(handle, out pointer) ? pointer : IntPtr.Zero;
    }

    public void Dispose()
    {
        for (int i = 0; i < blocks.Count; i++)
        {
            if (blocks[i] != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(blocks[i]);
            }
        }
        blocks.Clear();
    }
}
