/*
 * Mirrors a native device-state record as a managed object and converts between the two. WriteTo
 * fills a NativeDeviceStateData from the managed fields and allocates unmanaged copies of the axis
 * array, the button array and the layout. ReadFrom copies a filled struct back into managed arrays
 * and objects. Release undoes WriteTo: it hands the buffer pointer to Buffer and frees the HGlobal
 * blocks.
 */
using System;

internal class NativeDeviceState
{
    private DeviceLayout layout;
    private int[] axisValues;
    private int[] buttonValues;
    private NativeBuffer2 buffer;

    internal int StructSize;

    public SpatialQueryFlags Calibration;

    public int SampleIndex;

    public int SampleTime;

    public int RawX;

    public int RawY;

    public int RawZ;

    internal int AxisCount;

    internal nint AxisValuesPointer;

    internal nint ButtonValuesPointer;

    internal nint LayoutPointer;

    internal int NativeBufferCount;

    internal nint NativeBufferPointer;

    public int Tag;

    /// <summary>
    /// StructSize starts as the byte size of NativeDeviceStateData. WriteTo copies it out, but
    /// ReadFrom replaces it with the struct's own value.
    /// </summary>
    public unsafe NativeDeviceState()
    {
        StructSize = sizeof(NativeDeviceState.NativeDeviceStateData);
    }

    public DeviceLayout Layout
    {
        get
        {
            return layout;
        }
        set
        {
            layout = value;
        }
    }

    public int[] AxisValues
    {
        get
        {
            return axisValues;
        }
        set
        {
            axisValues = value;
        }
    }

    public int[] ButtonValues
    {
        get
        {
            return buttonValues;
        }
        set
        {
            buttonValues = value;
        }
    }

    public void GetValues(out int[] axes, out int[] buttons)
    {
        axes = AxisValues;
        buttons = ButtonValues;
    }

    public void SetValues(int[] axes, int[] buttons)
    {
        AxisValues = axes;
        ButtonValues = buttons;
    }

    public NativeBuffer2 Buffer
    {
        get
        {
            return buffer;
        }
        set
        {
            buffer = value;
        }
    }

    /// <summary>
    /// Only StructSize is set and every pointer is zero, so calling Release on a fresh struct frees
    /// nothing.
    /// </summary>
    internal static unsafe NativeDeviceState.NativeDeviceStateData CreateNativeData()
    {
        return new NativeDeviceState.NativeDeviceStateData()
        {
            StructSize = sizeof(NativeDeviceState.NativeDeviceStateData)
        };
    }

    /// <summary>
    /// Buffer.Free handles the buffer pointer because FreeNativeMemory frees only the axis, button
    /// and layout blocks.
    /// </summary>
    internal void Release(ref NativeDeviceState.NativeDeviceStateData data)
    {
        if (Buffer != null && data.NativeBufferPointer != IntPtr.Zero)
        {
            Buffer.Free(data.NativeBufferPointer);
        }
        data.FreeNativeMemory();
    }

    internal unsafe void ReadFrom(ref NativeDeviceState.NativeDeviceStateData data)
    {
        StructSize = data.StructSize;
        Calibration = data.Calibration;
        SampleIndex = data.SampleIndex;
        SampleTime = data.SampleTime;
        RawX = data.RawX;
        RawY = data.RawY;
        RawZ = data.RawZ;
        AxisCount = data.AxisCount;
        Tag = data.Tag;
        // Both arrays are sized from AxisCount, so a button block must hold as many ints as the
        // axis block. When the count or a pointer is zero, the existing managed array is kept.
        if (AxisCount > 0)
        {
            if (data.AxisValuesPointer != IntPtr.Zero)
            {
                AxisValues = new int[AxisCount];
                System.Runtime.InteropServices.Marshal.Copy(data.AxisValuesPointer, AxisValues, 0, AxisCount);
            }
            if (data.ButtonValuesPointer != IntPtr.Zero)
            {
                ButtonValues = new int[AxisCount];
                System.Runtime.InteropServices.Marshal.Copy(data.ButtonValuesPointer, ButtonValues, 0, AxisCount);
            }
        }
        if (data.LayoutPointer != IntPtr.Zero)
        {
            // The native layout entry is copied by value onto the stack, and a new DeviceLayout is
            // built from that copy.
            var layoutEntry = *(DeviceLayout.DeviceLayoutEntry*)data.LayoutPointer;
            Layout = new DeviceLayout();
            Layout.ReadFrom(ref layoutEntry);
        }
        // Buffer is replaced only when both the count and the pointer are set; otherwise the
        // previous Buffer stays.
        if (data.NativeBufferCount > 0 && data.NativeBufferPointer != IntPtr.Zero)
        {
            Buffer = new NativeBuffer2(data.NativeBufferCount, data.NativeBufferPointer);
        }
    }

    /// <summary>
    /// Fills the struct and allocates HGlobal blocks that the caller owns and must free through
    /// Release.
    /// </summary>
    internal unsafe void WriteTo(ref NativeDeviceState.NativeDeviceStateData data)
    {
        data.StructSize = StructSize;
        data.Calibration = Calibration;
        data.SampleIndex = SampleIndex;
        data.SampleTime = SampleTime;
        data.RawX = RawX;
        data.RawY = RawY;
        data.RawZ = RawZ;
        data.Tag = Tag;
        // Counts and pointers are zeroed first, so the struct holds only blocks allocated by this
        // call.
        data.AxisCount = 0;
        data.AxisValuesPointer = IntPtr.Zero;
        data.ButtonValuesPointer = IntPtr.Zero;
        if (AxisValues != null && AxisValues.Length != 0)
        {
            data.AxisCount = AxisValues.Length;
            // The block takes four bytes per int, so three axes give a 12-byte block.
            data.AxisValuesPointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(AxisValues.Length * 4);
            fixed (int* axisSource = AxisValues)
                NativeMemory.Copy(data.AxisValuesPointer, (IntPtr)axisSource, AxisValues.Length * 4);
            // The struct has a single AxisCount for both arrays, so buttons are written only when
            // the lengths match. With 3 axes and 2 buttons, ButtonValuesPointer stays zero.
            if (ButtonValues != null && ButtonValues.Length == AxisValues.Length)
            {
                data.ButtonValuesPointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(ButtonValues.Length * 4);
                fixed (int* buttonSource = ButtonValues)
                    NativeMemory.Copy(data.ButtonValuesPointer, (IntPtr)buttonSource, ButtonValues.Length * 4);
            }
        }
        data.LayoutPointer = IntPtr.Zero;
        if (Layout != null)
        {
            // DeviceLayout.WriteTo first builds the entry in a stack struct, which is then copied
            // into the allocated block.
            data.LayoutPointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeof(DeviceLayout.DeviceLayoutEntry));
            var layoutEntry = DeviceLayout.CreateNativeData();
            Layout.WriteTo(ref layoutEntry);
            NativeMemory.Copy(data.LayoutPointer, (IntPtr)(&layoutEntry), NativeMemory.SizeOf<DeviceLayout.DeviceLayoutEntry>());
        }
        data.NativeBufferCount = 0;
        data.NativeBufferPointer = IntPtr.Zero;
        if (Buffer != null)
        {
            data.NativeBufferCount = Buffer.Count;
            // This pointer comes from Buffer and is not a new allocation, so FreeNativeMemory
            // leaves it alone and Release passes it to Buffer.Free.
            data.NativeBufferPointer = Buffer.GetPointer();
        }
    }

    /// <summary>
    /// Field order sets the unmanaged layout, and the nint fields take the platform pointer size,
    /// so StructSize differs between 32-bit and 64-bit processes.
    /// </summary>
    internal struct NativeDeviceStateData
    {
        public int StructSize;
        public SpatialQueryFlags Calibration;
        public int SampleIndex;
        public int SampleTime;
        public int RawX;
        public int RawY;
        public int RawZ;
        public int AxisCount;
        public nint AxisValuesPointer;
        public nint ButtonValuesPointer;
        public nint LayoutPointer;
        public int NativeBufferCount;
        public nint NativeBufferPointer;
        public int Tag;

        internal void FreeNativeMemory()
        {
            if (AxisValuesPointer != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(AxisValuesPointer);
            }
            if (ButtonValuesPointer != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(ButtonValuesPointer);
            }
            if (LayoutPointer != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(LayoutPointer);
            }
        }
    }
}
