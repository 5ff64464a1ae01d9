[System.FlagsAttribute]
internal enum CapabilityFlags : int {
    Rumble = 1,
    ForceFeedback = 2,
    Polling = 4,
    Battery = 8,
    Sensors = 16,
    Calibration = 32,
}
