/// <summary>
/// Not marked [Flags]; Back equals Rear|Side, and Front spans all of 0xF00.
/// </summary>
internal enum ChannelMask
{
    Mono = 1,
    Stereo = 2,
    Lfe = 0x8000,
    Rear = 0x100,
    Side = 0x200,
    Back = 0x300,
    Center = 0x400,
    Front = 0xF00,
    Extra = 0x10000
}
