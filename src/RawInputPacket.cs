/// <summary>
/// Value type that pairs a ChangeNotification header with its RawInputData payload.
/// </summary>
internal struct RawInputPacket {
    public ChangeNotification Header;
    public RawInputData Data;
}
