using System;

internal interface IJoystickDevice : System.IDisposable, IControllerSource {
    int InstanceId { get; }
    Level SourceType { get; }
    nint NativeHandle { get; }

    bool[] ButtonStates { get; }
    int[] HatValues { get; }
    int ButtonCount { get; }
    int AxisCount { get; }
    int HatCount { get; }

    bool IsConnected { get; }
    bool IsActive { get; }
    int VibrationMotorCount { get; }
    ControllerMapping Mapping { get; }
    Rewired.InputSource Source { get; }

    void UpdateValue(nint handle, int index, int usage, int value, double timestamp);
    void SetJoystickId(int joystickId);
    void SetJoystickSourceHandle(nint sourceHandle);
}
