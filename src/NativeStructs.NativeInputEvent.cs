[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
internal struct NativeInputEvent {
    public int EventKind;
    public int Sequence;
    public int Value;
    public nint Data;
}
