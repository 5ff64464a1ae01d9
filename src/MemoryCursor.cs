/*
 * Copies request and raw-input fields into reusable IBindable objects. MemoryCursor records a read
 * request, takes a slot in a MemoryMap and resolves its address through that map. Rebind moves the
 * slot's source to another map, and Reset detaches the cursor. InputStateCopier fills its fields
 * from either a managed snapshot or a raw input pointer, and both paths end with OnBound.
 */
using System;
internal class MemoryCursor : IBindable {
    public int Offset;
    public int Stride;
    public IntPtr Handle;
    public int Size;
    private MemoryMap.SlotState slot;
    private MemoryMap map;
    /// <summary>
    /// Yields IntPtr.Zero while no map is held, so after Reset or a failed Rebind the address reads
    /// as zero.
    /// </summary>
    public IntPtr Address {
        get {
            if (map == null) {
                return IntPtr.Zero;
            }
            return map.GetAddress(slot);
        }
    }
    public MemoryCursor() {
    }
    /// <summary>
    /// Request fields are copied before the size check, so they stay set even when false is
    /// returned; OnBound runs only after the allocation succeeds.
    /// </summary>
    public bool Bind(ref ReadRequest request, MemoryMap targetMap) {
        Offset = request.Offset;
        Stride = request.Stride;
        Handle = request.Handle;
        Size = request.Size;
        int size = request.Size;
        if (size > targetMap.MaxSize) {
            return false;
        }
        map = targetMap;
        if (!targetMap.TryAllocate(request.Source, size, out slot)) {
            return false;
        }
        OnBound();
        return true;
    }
    public bool Rebind(MemoryMap newMap) {
        // The slot is reallocated in the new map from the source read out of the old one, keeping
        // the old slot's size.
        if (newMap != null && map != null) {
            MemoryMap oldMap = map;
            map = newMap;
            IntPtr source;
            if (oldMap.TryGetSource(slot, out source) && newMap.TryAllocate(source, slot.Size, out slot)) {
                return true;
            }
        }
        // Any failure leaves the cursor with no map and a default slot.
        map = null;
        slot = default(MemoryMap.SlotState);
        return false;
    }
    public void Reset() {
        map = null;
        slot = MemoryMap.SlotState.Empty2;
    }
}
internal class InputStateCopier : IBindable {
    public InputKind Kind;
    public uint Flags;
    public IntPtr Handle;
    public uint Mask;
    public MouseMoveFlags Phase;
    public int PositionX;
    public int PositionY;
    public int PositionZ;
    public void Bind(ref InputSnapshot2 snapshot) {
        Kind = snapshot.Kind;
        Flags = snapshot.Flags;
        Handle = snapshot.Handle;
        Mask = snapshot.Mask;
        Phase = snapshot.Phase;
        PositionX = snapshot.PositionX;
        PositionY = snapshot.PositionY;
        PositionZ = snapshot.PositionZ;
        // Only this overload sets Timestamp, taking Rewired's real time.
        Timestamp = Rewired.ReInput.realTime;
        OnBound();
    }
    public unsafe void Bind(RawInputData* data) {
        Kind = (InputKind)data->Payload.Data.Info.Kind;
        Flags = data->Payload.Data.Flags;
        Handle = data->Header.Handle;
        Mask = data->Payload.Data.Mask;
        Phase = (MouseMoveFlags)data->Payload.Data.Phase;
        PositionX = data->Payload.Data.Info.PositionX;
        PositionY = data->Payload.Data.PositionY;
        PositionZ = data->Payload.Data.PositionZ;
        OnBound();
    }
    public InputStateCopier() {
    }
}
