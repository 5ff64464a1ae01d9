internal struct RecordHeader {
    public ushort Tag;
    public ushort Revision;
    public int Length;
    public System.IntPtr Handle;
    public static int HeaderSize {
        get {
            // Tag, Revision and Length take 8 bytes; Handle adds 4 or 8, by platform.
            return 8 + System.IntPtr.Size;
        }
    }
}
