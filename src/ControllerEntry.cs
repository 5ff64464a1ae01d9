using System;

/// <summary>
/// Written for the build (the project's own class, not in the first commit): ControllerMonitor's entry for
/// one Windows Gaming Input gamepad. Members from the monitor's calls: created with the device, a controller
/// id and the monitor's vibration handler; UpdateState takes the readings the monitor applies on the main
/// thread. The host reads the state and sets vibration; a vibration goes to the monitor's handler, which
/// queues it for the output thread. Motor order as in WindowsGamepadRumble: left, right, left trigger,
/// right trigger.
/// </summary>
internal sealed class ControllerEntry : IDisposable {

    private readonly SonyHidDevice device;
    private readonly int deviceIndex;
    private readonly Action<SonyHidDevice, GamepadVibration> vibrationChangedHandler;
    private GamepadState state;
    private double stateTime;
    private GamepadVibration vibration;
    private bool disposed;

    public ControllerEntry(SonyHidDevice device, int deviceIndex, Action<SonyHidDevice, GamepadVibration> vibrationChangedHandler) {
        this.device = device;
        this.deviceIndex = deviceIndex;
        this.vibrationChangedHandler = vibrationChangedHandler;
    }

    public SonyHidDevice Device { get { return device; } }

    public int DeviceIndex { get { return deviceIndex; } }

    public bool IsConnected { get { return !disposed; } }

    public GamepadState State { get { return state; } }

    public double StateTime { get { return stateTime; } }

    public void UpdateState(GamepadState state, double time) {
        this.state = state;
        this.stateTime = time;
    }

    public void SetVibration(int motorIndex, float value, bool stopOthers) {
        if (motorIndex < 0 || motorIndex >= 4) return;
        if (stopOthers) vibration = default(GamepadVibration);
        switch (motorIndex) {
            case 0: vibration.LeftMotor = value; break;
            case 1: vibration.RightMotor = value; break;
            case 2: vibration.LeftTrigger = value; break;
            case 3: vibration.RightTrigger = value; break;
        }
        vibrationChangedHandler(device, vibration);
    }

    public void Dispose() {
        disposed = true;
    }
}
