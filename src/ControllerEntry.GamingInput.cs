using System;
using Rewired.Platforms.Microsoft.WindowsGamingInput;
using WgiButtons = Rewired.Platforms.Microsoft.WindowsGamingInput.GamepadButtons;

/// <summary>
/// ControllerMonitor's entry for one Windows Gaming Input gamepad, a ControllerBase. Members from the
/// monitor's calls: created with the device, a controller id and the monitor's vibration handler; UpdateState takes the readings the monitor
/// applies on the main thread. Element order, counts (14 buttons, 6 axes) and motor order as in
/// WindowsGamepadRumble (the same class in another version, which does not fit this ControllerBase). A
/// vibration goes to the monitor's handler, which queues it for the output thread.
/// </summary>
internal sealed class ControllerEntry : ControllerBase {

    private readonly SonyHidDevice device;
    private readonly Action<SonyHidDevice, GamepadVibration> vibrationChangedHandler;
    private GamepadVibration vibration;
    private bool disposed;

    public ControllerEntry(SonyHidDevice device, int deviceIndex, Action<SonyHidDevice, GamepadVibration> vibrationChangedHandler)
        : base(WGIDeviceType.Gamepad, device, deviceIndex, 14, 6, 0) {
        this.device = device;
        this.vibrationChangedHandler = vibrationChangedHandler;
    }

    public SonyHidDevice Device { get { return device; } }

    public override int DeviceIndex { get { return GetDeviceIndex(); } }

    public override bool IsConnected { get { return !disposed; } }

    public void UpdateState(GamepadState state, double time) {
        ButtonLoop.SetValue(0, (state.Buttons & WgiButtons.A) != 0, time);
        ButtonLoop.SetValue(1, (state.Buttons & WgiButtons.B) != 0, time);
        ButtonLoop.SetValue(2, (state.Buttons & WgiButtons.X) != 0, time);
        ButtonLoop.SetValue(3, (state.Buttons & WgiButtons.Y) != 0, time);
        ButtonLoop.SetValue(4, (state.Buttons & WgiButtons.LeftShoulder) != 0, time);
        ButtonLoop.SetValue(5, (state.Buttons & WgiButtons.RightShoulder) != 0, time);
        ButtonLoop.SetValue(6, (state.Buttons & WgiButtons.View) != 0, time);
        ButtonLoop.SetValue(7, (state.Buttons & WgiButtons.Menu) != 0, time);
        ButtonLoop.SetValue(8, (state.Buttons & WgiButtons.LeftThumbstick) != 0, time);
        ButtonLoop.SetValue(9, (state.Buttons & WgiButtons.RightThumbstick) != 0, time);
        ButtonLoop.SetValue(10, (state.Buttons & WgiButtons.DPadUp) != 0, time);
        ButtonLoop.SetValue(11, (state.Buttons & WgiButtons.DPadRight) != 0, time);
        ButtonLoop.SetValue(12, (state.Buttons & WgiButtons.DPadDown) != 0, time);
        ButtonLoop.SetValue(13, (state.Buttons & WgiButtons.DPadLeft) != 0, time);
        Axes[0].Value = (float)state.LeftThumbstickX;
        Axes[1].Value = (float)state.LeftThumbstickY;
        Axes[2].Value = (float)state.RightThumbstickX;
        Axes[3].Value = (float)state.RightThumbstickY;
        Axes[4].Value = (float)state.LeftTrigger;
        Axes[5].Value = (float)state.RightTrigger;
    }

    public override float GetAxisValue(int index) {
        if (index < 0 || index >= AxisCount) { return 0f; }
        return Axes[index].Value;
    }

    public override void SetVibration(int motorIndex, float value, bool stopOthers) {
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

    // the monitor polls the device on its input thread and hands the readings in through UpdateState
    public override void Poll() { }

    protected override bool DisposeCore(bool disposing) {
        if (base.DisposeCore(disposing)) return true;
        disposed = true;
        return false;
    }
}
