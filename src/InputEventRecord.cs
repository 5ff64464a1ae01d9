/// <summary>
/// Plain data record that pairs two 16-bit words with an int index and a native pointer.
/// </summary>
internal struct InputEventRecord {
    public short FirstWord;
    public short SecondWord;
    public int Index;
    public System.IntPtr Pointer;
}
