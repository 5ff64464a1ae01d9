using System;
using System.Runtime.CompilerServices;

internal class RenderState
{
    PackedRecord[] slots;
    public PackedRecord[] Slots
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return slots; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private set { slots = value; }
    }
    internal int Left, Top;
    public int Right, Bottom, OffsetX, OffsetY;
    internal int Depth, Flags;

    internal nint Handle;

    /// <summary>
    /// Returns a default snapshot with every field zero, not a copy of any instance's state;
    /// StoreSnapshot is what fills one.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static RenderStateSnapshot CaptureSnapshot()
    { return new RenderStateSnapshot(); }

    /// <summary>
    /// Restores a state saved by StoreSnapshot by copying each field back; Slots is not in the
    /// snapshot and stays unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void LoadSnapshot(ref RenderStateSnapshot snapshot)
    {
        Left = snapshot.Left;
        Top = snapshot.Top;

        Right = snapshot.Right;
        Bottom = snapshot.Bottom;
        OffsetX = snapshot.OffsetX;
        OffsetY = snapshot.OffsetY;

        Depth = snapshot.Depth;
        Flags = snapshot.Flags;

        Handle = snapshot.Handle;
    }

    /// <summary>
    /// Writes the nine scalar fields into the caller's struct through the reference, so nothing is
    /// returned.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void StoreSnapshot(ref RenderStateSnapshot snapshot)
    {
        snapshot.Left = Left;
        snapshot.Top = Top;

        snapshot.Right = Right;
        snapshot.Bottom = Bottom;
        snapshot.OffsetX = OffsetX;
        snapshot.OffsetY = OffsetY;

        snapshot.Depth = Depth;
        snapshot.Flags = Flags;

        snapshot.Handle = Handle;
    }

    /// <summary>
    /// Holds the same scalar fields as RenderState, so the two copy methods map field to field.
    /// </summary>
    internal struct RenderStateSnapshot
    {
        public int Left, Top;

        public int Right, Bottom, OffsetX, OffsetY;

        public int Depth, Flags;

        public nint Handle;
    }
}
