// Written for the build: the key-status block of a core-window key event (the project's own type, not in
// the first commit). Members from NativeGamingInput.ReadKeyStatus, which fills them.
internal struct DeviceSource {
    public bool IsExtendedKey;
    public bool IsMenuKeyDown;
    public bool IsKeyReleased;
    public uint RepeatCount;
    public uint ScanCode;
    public bool WasKeyDown;
}
