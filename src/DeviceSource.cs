// The key-status block of a core-window key event, filled by NativeGamingInput.ReadKeyStatus.
internal struct DeviceSource {
    public bool IsExtendedKey;
    public bool IsMenuKeyDown;
    public bool IsKeyReleased;
    public uint RepeatCount;
    public uint ScanCode;
    public bool WasKeyDown;
}
