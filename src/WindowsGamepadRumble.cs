/*
 * Adapts a gamepad HidDevice into a controller: UpdateButtonStates copies one DeviceSignature
 * snapshot into 14 button slots and 6 raw axis values, and the vibration methods drive four
 * motors. Vibration requests only stage levels in _vibration and set _isVibrating. The per-frame
 * Update sends them through the delegate given to the constructor, at most once per 0.01 s after
 * the last send. The levels last sent are kept in _vibrationSetData so that a change to all zeros
 * is still sent once, and any nonzero levels are resent every 1.5 s.
 */
#pragma warning disable 0414

using System;
using Rewired;
using Rewired.Platforms.Microsoft.WindowsGamingInput;

internal sealed partial class WindowsGamepadRumble : ControllerBase {
    public HidDevice Gamepad {
        get { return _gamepad; }
    }

    /// <summary>
    /// The 14 and 6 passed to the base match the button indices 0–13 and axis indices 0–5 filled in
    /// by UpdateButtonStates.
    /// </summary>
    public WindowsGamepadRumble(HidDevice gamepad, int deviceId, System.Action<HidDevice, DeviceState> commitVibrationDelegate)
        : base(WGIDeviceType.Gamepad, gamepad, deviceId, 14, 6, 0)
    {

        if (gamepad == null) throw new System.ArgumentNullException("gamepad");
        if ((object)commitVibrationDelegate == null) throw new System.ArgumentNullException("commitVibrationDelegate");

        _gamepad = gamepad;
        _commitVibrationDelegate = commitVibrationDelegate;
    }

    /// <summary>
    /// Each button is one GamepadButtons flag tested against the bit mask and stamped with the
    /// caller's timestamp; axes take the double values cast to float, with no deadzone or scaling
    /// applied here.
    /// </summary>
    public void UpdateButtonStates(DeviceSignature state, double timestamp) {

        // Buttons
        this.buttonValues.SetValue(0, (state.Buttons & GamepadButtons.A) != 0, timestamp);
        this.buttonValues.SetValue(1, (state.Buttons & GamepadButtons.B) != 0, timestamp);
        this.buttonValues.SetValue(2, (state.Buttons & GamepadButtons.X) != 0, timestamp);
        this.buttonValues.SetValue(3, (state.Buttons & GamepadButtons.Y) != 0, timestamp);
        this.buttonValues.SetValue(4, (state.Buttons & GamepadButtons.LeftShoulder) != 0, timestamp);
        this.buttonValues.SetValue(5, (state.Buttons & GamepadButtons.RightShoulder) != 0, timestamp);
        this.buttonValues.SetValue(6, (state.Buttons & GamepadButtons.View) != 0, timestamp);
        this.buttonValues.SetValue(7, (state.Buttons & GamepadButtons.Menu) != 0, timestamp);
        this.buttonValues.SetValue(8, (state.Buttons & GamepadButtons.LeftThumbstick) != 0, timestamp);
        this.buttonValues.SetValue(9, (state.Buttons & GamepadButtons.RightThumbstick) != 0, timestamp);
        this.buttonValues.SetValue(10, (state.Buttons & GamepadButtons.DPadUp) != 0, timestamp);
        this.buttonValues.SetValue(11, (state.Buttons & GamepadButtons.DPadRight) != 0, timestamp);
        this.buttonValues.SetValue(12, (state.Buttons & GamepadButtons.DPadDown) != 0, timestamp);
        this.buttonValues.SetValue(13, (state.Buttons & GamepadButtons.DPadLeft) != 0, timestamp);

        // Axes
        this.axisValues[0].rawValue = (float)state.LeftThumbstickX;
        this.axisValues[1].rawValue = (float)state.LeftThumbstickY;
        this.axisValues[2].rawValue = (float)state.RightThumbstickX;
        this.axisValues[3].rawValue = (float)state.RightThumbstickY;
        this.axisValues[4].rawValue = (float)state.LeftTrigger;
        this.axisValues[5].rawValue = (float)state.RightTrigger;
    }

    public override bool IsVibrationSupported() {
        return true;
    }

    public override int MotorCount() {
        return 4;
    }

    public override void Update(UpdateLoopType updateLoop) {
        base.Update(updateLoop);
        ProcessVibration();
    }

    /// <summary>
    /// Only the device reference is copied, and only when other is also a WindowsGamepadRumble;
    /// otherwise just the base state is copied.
    /// </summary>
    public override void CopyFrom(IVibrationController other) {
        base.CopyFrom(other);
        WindowsGamepadRumble otherDevice = other as WindowsGamepadRumble;
        if (otherDevice == null) return;
        this._gamepad = otherDevice._gamepad;
    }

    /// <summary>
    /// Reads the levels from the device's DeviceDescriptor, not from the staged _vibration; indices
    /// outside 0–3 give 0.
    /// </summary>
    public override float GetVibration(int motorIndex) {
        DeviceState v = _gamepad.DeviceDescriptor;
        switch (motorIndex) {
            case 0: return (float)v.LeftMotor;
            case 1: return (float)v.RightMotor;
            case 2: return (float)v.LeftTrigger;
            case 3: return (float)v.RightTrigger;
            default: return 0.0f;
        }
    }

    public override void SetVibration(int motorIndex, float motorLevel, bool queue) {
        if (motorIndex < 0 || motorIndex >= 4) return;

        // Example: 1.7 becomes 1.0 and -0.2 becomes 0.0, so staged levels are never negative and
        // VibrationStateIsActive only needs a greater-than-zero test.
        if (motorLevel < 0.0f) motorLevel = 0.0f;
        else if (motorLevel > 1.0f) motorLevel = 1.0f;

        // With queue set, all four staged levels are zeroed first, so only motorIndex keeps a
        // level after this call.
        if (queue) ResetVibrationSetData(ref _vibration);

        switch (motorIndex) {
            case 0: _vibration.LeftMotor = motorLevel; break;
            case 1: _vibration.RightMotor = motorLevel; break;
            case 2: _vibration.LeftTrigger = motorLevel; break;
            case 3: _vibration.RightTrigger = motorLevel; break;
            default: break;
        }

        // Passing false only marks a pending send; the delegate is called on the next Update, once
        // 0.01 s has passed since the last send.
        CommitVibrationSet(false);
    }

    public override void StopVibration() {
        ResetVibrationSetData(ref _vibration);
        // Sends at once: the zeros go out if the levels last sent were nonzero, otherwise nothing
        // is sent.
        CommitVibrationSet(true);
    }

    #region Private Functions

    // Vibration

    private void ProcessVibration() {
        // The throttled pending send runs before the 1.5 s refresh check, so a send here moves
        // _nextVibrationUpdate forward and the refresh is skipped this frame.
        if (_isVibrating) SetVibrationState();
        UpdateVibration();
    }

    private void UpdateVibration() {
        // See if its time to update the vibration
        if (ReInput.unscaledTime < _nextVibrationUpdate) return;
        if (!VibrationStateIsActive(ref _vibration)) return; // no need to update
        // Example: levels sent at t=10.0 and left unchanged are resent at the first Update at or
        // after t=11.5.
        CommitVibrationSet(true);
    }

    private void CommitVibrationSet(bool setUpdateInterval) {
        _isVibrating = true;
        if (setUpdateInterval) SetVibrationState_Internal();
    }

    private void SetVibrationState() {
        if (!_isVibrating) return;
        // Example: after a send at t=5.000, a pending change waits until t=5.010.
        if (ReInput.unscaledTime < _vibrationResetTime + 0.01f) return;
        SetVibrationState_Internal();
    }

    private void SetVibrationState_Internal() {

        if (!VibrationStateIsActive(ref _vibration) && !VibrationStateIsActive(ref _vibrationSetData)) { // No vibration set and none sent last time
            _isVibrating = false;
            return;
        }

        _commitVibrationDelegate(_gamepad, _vibration);

        // Set next time to update vibration
        double time = ReInput.unscaledTime;
        _nextVibrationUpdate = time + 1.5;
        _vibrationResetTime = time;

        // Recording what was sent lets the next call detect a nonzero-to-zero change and send
        // zeros once before going idle.
        CopyVibrationToSetData(ref _vibration, ref _vibrationSetData);

        _isVibrating = false;
    }

    private bool VibrationStateIsActive(ref DeviceState v) {
        if (v.LeftMotor > 0 ||
            v.RightMotor > 0 ||
            v.LeftTrigger > 0 ||
            v.RightTrigger > 0) return true;
        return false;
    }

    private void ResetVibrationSetData(ref DeviceState data) {
        data.LeftMotor = 0.0;
        data.RightMotor = 0.0;
        data.LeftTrigger = 0.0;
        data.RightTrigger = 0.0;
    }

    private void CopyVibrationToSetData(ref DeviceState source, ref DeviceState dest) {
        dest.LeftMotor = source.LeftMotor;
        dest.RightMotor = source.RightMotor;
        dest.LeftTrigger = source.LeftTrigger;
        dest.RightTrigger = source.RightTrigger;
    }

    // Override Methods

    protected override bool HandleDeviceLost(bool value) {
        if (base.HandleDeviceLost(value)) return true;
        if (value && _gamepad != null) {
            try {
                // When the device is lost, its descriptor is cleared to a default DeviceState and
                // any exception from the setter is swallowed; false is returned whenever the base
                // did not return true.
                _gamepad.DeviceDescriptor = default(DeviceState);
            } catch {
            }
        }
        return false;
    }

    #endregion
}
