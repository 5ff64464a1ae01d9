/*
 * Native-layout structs for interop. DeviceInfoHeader is a 20-byte header of three ints and eight
 * bytes, and FieldOffsets names its positions. Each field is tagged with a DeviceField attribute
 * giving access flags, and the ints also get a GUID. ScreenRect holds four int edges.
 */
using System;
using System.Runtime.InteropServices;

    [StructLayout(
        LayoutKind.Sequential
    )]
    [LayoutTag(ObjectTypeTag.AbsoluteAxis)]
    internal struct DeviceInfoHeader {
        [DeviceField(Guid = "a36d02e0-c9f3-11cf-bfc7-444553540000", TypeFlags = FieldAccessFlags.FieldRead | FieldAccessFlags.FieldWrite)]
        internal int StructSize;
        [DeviceField(Guid = "a36d02e1-c9f3-11cf-bfc7-444553540000", TypeFlags = FieldAccessFlags.FieldRead | FieldAccessFlags.FieldWrite)]
        internal int ReportCount;
        /// <summary>
        /// Unlike the two ints above it, TotalLength also carries FieldPersist.
        /// </summary>
        [DeviceField(Guid = "a36d02e2-c9f3-11cf-bfc7-444553540000", TypeFlags = FieldAccessFlags.FieldRead | FieldAccessFlags.FieldWrite | FieldAccessFlags.FieldPersist)]
        internal int TotalLength;
        /// <summary>
        /// The byte fields use the positional attribute form with FieldCapture and no GUID; from
        /// FeatureCount onward, each also adds FieldPersist.
        /// </summary>
        [DeviceField(FieldAccessFlags.FieldCapture | FieldAccessFlags.FieldWrite)]
        internal byte ReportId;
        [DeviceField(FieldAccessFlags.FieldCapture | FieldAccessFlags.FieldWrite)]
        internal byte ByteCount;
        [DeviceField(FieldAccessFlags.FieldCapture | FieldAccessFlags.FieldWrite | FieldAccessFlags.FieldPersist)]
        internal byte FeatureCount;
        [DeviceField(FieldAccessFlags.FieldCapture | FieldAccessFlags.FieldWrite | FieldAccessFlags.FieldPersist)]
        internal byte InputLength;
        [DeviceField(FieldAccessFlags.FieldCapture | FieldAccessFlags.FieldWrite | FieldAccessFlags.FieldPersist)]
        internal byte OutputLength;
        [DeviceField(FieldAccessFlags.FieldCapture | FieldAccessFlags.FieldWrite | FieldAccessFlags.FieldPersist)]
        internal byte LinkCount;
        [DeviceField(FieldAccessFlags.FieldCapture | FieldAccessFlags.FieldWrite | FieldAccessFlags.FieldPersist)]
        internal byte StringIndex;
        [DeviceField(FieldAccessFlags.FieldCapture | FieldAccessFlags.FieldWrite | FieldAccessFlags.FieldPersist)]
        internal byte PathIndex;
    }

    /// <summary>
    /// Pack = 1 removes padding, though four ints give 16 bytes with no gaps either way.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal struct ScreenRect {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
