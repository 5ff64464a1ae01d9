/*
 * Describes a DirectInput data format as a struct. The DataFormat attribute on the struct and a
 * DataObjectFormat attribute on each field tell SharpDX which device object fills which field.
 * Sequential layout fixes the byte offset where each value lands. Three int axes come first, then
 * eight one-byte buttons.
 */
using System.Runtime.InteropServices;

/// <summary>
/// Only Specific is used here, as the argument of the struct's DataFormat attribute.
/// </summary>
internal enum DataFormatKind : int
{
    Generic = 1,
    Specific = 2,
}

/// <summary>
/// Default packing puts X, Y and Z at offsets 0, 4 and 8 and Button0 through Button7 at 12 through
/// 19, so the struct is 20 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
[Rewired.Libraries.SharpDX.DirectInput.DataFormat(DataFormatKind.Specific)]
internal struct ObjectFormatLayout
{
    [Rewired.Libraries.SharpDX.DirectInput.DataObjectFormat(Guid = "a36d02e0-c9f3-11cf-bfc7-444553540000", TypeFlags = ObjectFlags.Axis | ObjectFlags.AnyInstance)]
    internal int X;
    [Rewired.Libraries.SharpDX.DirectInput.DataObjectFormat(Guid = "a36d02e1-c9f3-11cf-bfc7-444553540000", TypeFlags = ObjectFlags.Axis | ObjectFlags.AnyInstance)]
    internal int Y;
    /// <summary>
    /// Z is the only axis marked Optional, so a device without a Z axis can still match this
    /// format.
    /// </summary>
    [Rewired.Libraries.SharpDX.DirectInput.DataObjectFormat(Guid = "a36d02e2-c9f3-11cf-bfc7-444553540000", TypeFlags = ObjectFlags.Axis | ObjectFlags.AnyInstance | ObjectFlags.Optional)]
    internal int Z;
    /// <summary>
    /// Buttons carry no Guid, and AnyInstance lets any button fill the field; Button0 and Button1
    /// are required, while Button2 onward are Optional.
    /// </summary>
    [Rewired.Libraries.SharpDX.DirectInput.DataObjectFormat(ObjectFlags.Button | ObjectFlags.AnyInstance)]
    internal byte Button0;
    [Rewired.Libraries.SharpDX.DirectInput.DataObjectFormat(ObjectFlags.Button | ObjectFlags.AnyInstance)]
    internal byte Button1;
    [Rewired.Libraries.SharpDX.DirectInput.DataObjectFormat(ObjectFlags.Button | ObjectFlags.AnyInstance | ObjectFlags.Optional)]
    internal byte Button2;
    [Rewired.Libraries.SharpDX.DirectInput.DataObjectFormat(ObjectFlags.Button | ObjectFlags.AnyInstance | ObjectFlags.Optional)]
    internal byte Button3;
    [Rewired.Libraries.SharpDX.DirectInput.DataObjectFormat(ObjectFlags.Button | ObjectFlags.AnyInstance | ObjectFlags.Optional)]
    internal byte Button4;
    [Rewired.Libraries.SharpDX.DirectInput.DataObjectFormat(ObjectFlags.Button | ObjectFlags.AnyInstance | ObjectFlags.Optional)]
    internal byte Button5;
    [Rewired.Libraries.SharpDX.DirectInput.DataObjectFormat(ObjectFlags.Button | ObjectFlags.AnyInstance | ObjectFlags.Optional)]
    internal byte Button6;
    [Rewired.Libraries.SharpDX.DirectInput.DataObjectFormat(ObjectFlags.Button | ObjectFlags.AnyInstance | ObjectFlags.Optional)]
    internal byte Button7;
}
