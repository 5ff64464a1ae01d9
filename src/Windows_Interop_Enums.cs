/*
 * Interop enums: combinable access bits, a list of device lifecycle states, an open/closed toggle,
 * and byte offsets into a device header.
 */
using System;

    [Flags]
    internal enum AccessOptions {
        Unspecified = 0,
        Read = 1 << 0,
        Write = 1 << 1,
        Append = 1 << 2,
        Truncate = 1 << 3
    }

    internal enum DeviceState2 {
        Idle = 0,
        Starting = 1,
        Running = 2,
        Paused = 3,
        Suspended = 4,
        Resuming = 5,
        Stopping = 6,
        Faulted = 7,
        Completed = 8
    }

    internal enum ToggleMode {
        Closed = 0,
        Opened = 1
    }

    /// <summary>
    /// These offsets match DeviceInfoHeader's sequential layout: three 4-byte ints at 0, 4 and 8,
    /// then one byte per field from 12 to 19.
    /// </summary>
    internal enum FieldOffsets {
        SizeOffset = 0,
        ReportCountOffset = 4,
        LengthOffset = 8,
        ReportIdOffset = 12,
        ByteCountOffset = 13,
        FeatureCountOffset = 14,
        InputLengthOffset = 15,
        OutputLengthOffset = 16,
        LinkCountOffset = 17,
        StringIndexOffset = 18,
        PathIndexOffset = 19
    }
