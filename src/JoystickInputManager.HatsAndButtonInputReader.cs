/*
 * Turns raw joystick data into input values and device descriptions, and buffers button reports
 * between threads. JoystickDevice maps DirectInput-style POV values (hundredths of a degree,
 * negative when centered) to directional presses and axis values, and reads custom-calculation
 * button and axis sources. It also fills hardware and controller records from the loaded hardware
 * map. In ButtonInputReader, when recording is on, OnThreadUpdate reads the source on the input
 * thread and packs each timestamped 268-byte report into a ring buffer under syncLock;
 * ApplyUpdateLoop later drains those reports into per-button values for the current update loop.
 */
using UnityEngine;
using System;
using Rewired;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Config;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using System.IO;
using Rewired.Libraries.SharpDX.DirectInput;

    internal partial class JoystickInputManager : PlatformInputManager, IJoystickInputSource {
        private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic {
            /// <summary>
            /// Tests whether a hat reading falls in the window around direction × 4500. Four-way
            /// hats need an exact match. On eight-way hats, even directions accept ±9000 and odd
            /// ones ±4500, with exclusive bounds. With hatValue 4500, direction 0 (0±9000) and
            /// direction 1 (4500±4500) both report pressed, so a diagonal also presses its
            /// neighbour. Returns false when the hat is centered or the unknown-controller 4-way
            /// check rejects the direction.
            /// </summary>
            private bool IsHatPressed(int hatValue, int direction, HatType hatType)
            {
if (hatValue < 0) return false;
// Make sure this isn't just an unknown controller w/forced 4-way hats
if (hardwareMap.isUnknownController && !Rewired.Utils.InputTools.HandleForced4WayHatsOnUnknownControllers(direction, ref hatType)) return false;
int directionStep = 45 * 100;
int testValue = directionStep * direction;
int wrapValue;
int range;
if (hatType == HatType.FourWay) {
if (hatValue != testValue) return false;
wrapValue = 31500;
range = 4500;
} else {
wrapValue = 27000;
range = direction % 2 == 0 ? 9000 : 4500;
}
// Readings near the top of the circle are shifted down by a full turn so direction 0 can match
// them. For example, 31500 on an eight-way hat becomes -4500, which lies inside 0±9000.
if (direction == 0 && hatValue > wrapValue) hatValue -= 36000;
return (hatValue < (testValue + range) && hatValue > (testValue - range));
}
/// <summary>
/// Gives +1, -1 or 0 by half-circle. Vertical returns +1 below 9000 or above 27000 (such as 0 or
/// 31500) and -1 strictly between them. Horizontal returns +1 strictly between 0 and 18000 and -1
/// above 18000. Readings of exactly 9000 and 27000 (vertical), or 0 and 18000 (horizontal), fall
/// through to 0.
/// </summary>
private float HatAxisValue(int hatValue, AxisDirection direction)
{
if (hatValue < 0) return 0.0f;
if (direction == AxisDirection.Vertical) {
if (hatValue < 9000 || hatValue > 27000) return 1.0f;
if (hatValue > 9000 && hatValue < 27000) return -1.0f;
} else {
if ((hatValue > 0) && (hatValue < 18000)) return 1.0f;
if (hatValue > 18000) return -1.0f;
}
return 0.0f;
}
/// <summary>
/// Returns whether the source could be read, with the button state in value. Only source type 0 is
/// handled, and value stays false whenever the method returns false. The caller's array must be at
/// least as long as any index that passes the bounds check.
/// </summary>
private bool ReadCustomButton(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData source, bool[] buttons, out bool value)
{
value = false;
if (source.sourceType != 0) return false;
int index = source.sourceButton;
// Only indices below 128 are read, even if HardwareButtonCount is larger. Synthetic hat buttons start at
// 128.
if ((index < 0 || index >= HardwareButtonCount) || index >= 128) return false;
value = buttons[index];
return true;
}
/// <summary>
/// Handles only source type 1 with an axis index from 1 to 31; any other source returns false with
/// value 0. The raw value is clipped to the configured half-range first, then calibrated. An
/// unlisted calibration type leaves the clipped value unchanged.
/// </summary>
private bool ReadCustomAxis(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData source, out float value)
{
value = 0.0f;
if (source.sourceType != 1) return false;
if (source.sourceAxis <= 0) return false;
if (source.sourceAxis < 32) {
value = ReadDirectInputAxis((DirectInputAxis)source.sourceAxis);
switch (source.sourceAxisRange) {
case AxisRange.Positive:
if (value < 0.0f) value = 0.0f;
break;
case AxisRange.Negative:
if (value > 0.0f) value = 0.0f;
break;
}
switch (source.axisCalibrationType) {
case AxisCalibrationType.FullRange:
value = InputTools.GetCalibratedAxisValueClamped(value, source.axisZero, -1f, 1f, source.axisDeadZone, source.invert, false, AxisSensitivityType.Multiplier, 1f, null);
break;
case AxisCalibrationType.DeadZoneOnly:
// Only zeroes values inside the dead zone and does not rescale the rest. For example, dead zone
// 0.1 turns -0.05 into 0 but leaves 0.3 as 0.3.
if (source.axisDeadZone > 0.0f && MathTools.Abs(value) <= source.axisDeadZone) {
value = 0.0f;
}
break;
case AxisCalibrationType.MinMax:
value = InputTools.GetCalibratedAxisValueClamped(value, source.axisZero, source.axisMin, source.axisMax, source.axisDeadZone, source.invert, false, AxisSensitivityType.Multiplier, 1f, null);
break;
}
} else {
return false;
}
return true;
}
/// <summary>
/// Any kind not listed maps to Unknown.
/// </summary>
private ControlDeviceType ToControlDeviceType(DeviceKind kind)
{
if (kind == DeviceKind.Keyboard) return (global::Rewired.ControlDeviceType)0;
if (kind == DeviceKind.Joystick) return (global::Rewired.ControlDeviceType)2;
if (kind == DeviceKind.Gamepad) return (global::Rewired.ControlDeviceType)3;
if (kind == DeviceKind.Mouse) return (global::Rewired.ControlDeviceType)1;
if (kind == DeviceKind.Flight) return (global::Rewired.ControlDeviceType)7;
if (kind == DeviceKind.Driving) return (global::Rewired.ControlDeviceType)10;
return global::Rewired.ControlDeviceType.Unknown;
}
private void LoadHardwareMap()
{
// On a null map, AxisCount and ButtonCount keep their previous values.
hardwareMap = hardwareMapFactory(CreateHardwareInfo());
if (hardwareMap == null) {
Rewired.Logger.LogError(  "Default hardware map not found!");
return;
}
AxisCount = hardwareMap.axisCount;
ButtonCount = hardwareMap.buttonCount;
}
private string BuildHardwareIdentifier()
{
// The parts are joined without separators before formatting. A Bluetooth device's name replaces
// the product name only when that name is non-empty.
return InputTools.FormatHardwareIdentifierString(string.Format("{0}{1}{2}{3}{4}", global::Rewired.ReInput.currentPlatform.ToString(), (InputSource)1, (IsBluetooth && !string.IsNullOrEmpty(BluetoothDeviceName)) ? BluetoothDeviceName : ProductName, ProductId, HardwareGuid));
}
private void FillHardwareInfo(BridgedControllerHWInfo info)
{
info.inputManagerSource = (global::Rewired.InputSource)1;
info.inputSource = info.inputManagerSource;
info.deviceType = ToControlDeviceType(Kind);
info.hardwareIdentifier = BuildHardwareIdentifier();
info.hardwareAxisCount = HardwareAxisCount;
info.hardwareButtonCount = HardwareButtonCount;
info.hardwareHatCount = HardwareHatCount;
info.hw_productName = ProductName;
info.hw_productId = ProductId;
info.hw_pidVid = new PidVid(HardwareGuid);
info.hw_deviceGuid = instanceGuid;
info.hw_isBluetoothDevice = IsBluetooth;
// Null or empty names are stored as an empty string, so the field is never null.
info.hw_bluetoothDeviceName = !string.IsNullOrEmpty(BluetoothDeviceName) ? BluetoothDeviceName : string.Empty;
info.definitionMatchTag = DefinitionMatchTag;
}
/// <summary>
/// Reads hardwareMap directly, so LoadHardwareMap must already have produced a map.
/// </summary>
private void FillControllerInfo(BridgedController controller)
{
FillHardwareInfo(controller);
controller.sourceJoystick = this;
controller.gameHardwareMap = hardwareMap.ToGameHardwareControllerMap();
controller.instanceName = InstanceName;
controller.productName = ProductName;
controller.unknownControllerHats = CreateUnknownHats();
controller.controllerTypeGuid = ControllerTypeGuid;
controller.controllerExtension = @extension;
controller.isXInputDevice = IsXInputDevice;
controller.axisCount = AxisCount;
controller.buttonCount = ButtonCount;
}
/// <summary>
/// Returns null unless the hardware GUID is empty. Otherwise it builds two hats, each with eight
/// synthetic button indices in the commented order: hat 0 uses 128–135 and hat 1 uses 136–143. This
/// matches ReadCustomButton, which never reads indices of 128 or above as real buttons.
/// </summary>
private UnknownControllerHat[] CreateUnknownHats()
{
if (!hasEmptyHardwareGuid) return null;
UnknownControllerHat[] hats = new UnknownControllerHat[] {
// POV 1
default(UnknownControllerHat), 
// POV 2
default(UnknownControllerHat), };
for (int hatIndex = 0; hatIndex < 2; hatIndex++) { int firstButton = 128 + (hatIndex * 8); UnknownControllerHat.HatButtons buttons;  buttons = new UnknownControllerHat.HatButtons(new int[] {
// UP
firstButton, 
// UP RIGHT
firstButton + 1, 
// RIGHT
firstButton + 2, 
// DOWN RIGHT
firstButton + 3, 
// DOWN
firstButton + 4, 
// DOWN LEFT
firstButton + 5, 
// LEFT
firstButton + 6, 
// UP LEFT
firstButton + 7
});
hats[hatIndex] = new UnknownControllerHat(buttons); }
return hats;
}
public void Dispose()
{
Dispose(true);
// Dispose(true) has already run the cleanup, so the finalizer is suppressed to avoid a second
// pass.
GC.SuppressFinalize(this);
}
~JoystickDevice() {
Dispose(false);
}
/// <summary>
/// The reader is released only on an explicit dispose. The finalizer path just marks the object
/// disposed.
/// </summary>
protected virtual void Dispose(bool disposing)
{
// Repeated calls do nothing after the first.
if (disposed) return;
if (disposing) if (Reader != null) Reader.Dispose();
disposed = true;
}
/// <summary>
/// Both comparisons sort in ascending order and return 0 on ties, so they fit a Comparison
/// delegate.
/// </summary>
public static int CompareBySequence(JoystickDevice first, JoystickDevice second) { if (first.inputManagerIdStorage < second.inputManagerIdStorage) return -1; else if (first.inputManagerIdStorage > second.inputManagerIdStorage) return 1; else return 0;  } public static int CompareByPriority(JoystickDevice first, JoystickDevice second) { if (first.Priority < second.Priority) return -1; else if (first.Priority > second.Priority) return 1; else return 0;  }
	}
	private partial class ButtonInputReader : IDisposable {
		public bool[] CurrentButtons => buttonLoopSet.Current.effectiveValue;
		private readonly int buttonCount = default;
		private readonly ButtonLoopSet buttonLoopSet = default;
		/// <summary>
		/// Written by the input thread in OnThreadUpdate and drained by ReadBufferedButtons.
		/// </summary>
		private readonly DualRingReportBuffer reportBuffer = default;
		public readonly RawJoystickSource Source = default;
		private readonly HidReportState currentSnapshot = default;
		private AxisCalibration axisCalibration = default;
		public HidReportState CurrentState => currentState;
		private readonly HidReportState secondaryState = default;
		private readonly object syncLock = default;
		/// <summary>
		/// Aliases the ring buffer's read area, so each Read() fills this array.
		/// </summary>
		private byte[] readBuffer = default;
		private byte[] writeBuffer = default;
		private bool recordingEnabled = false;
		/// <summary>
		/// Points to currentSnapshot, or to the calibration's state once relative axis conversion
		/// is active.
		/// </summary>
		private HidReportState currentState = default;
		public ButtonInputReader(RawJoystickSource source, UpdateLoopSetting updateLoops)
		{
			Source = source;
			buttonCount = source.DeviceInfo.DeviceId;
			reportBuffer = new DualRingReportBuffer((268), (25));
			buttonLoopSet = new ButtonLoopSet(updateLoops, buttonCount);
			readBuffer = reportBuffer.ReadBuffer;
			writeBuffer = new byte[(268)];
			currentSnapshot = new HidReportState();
			currentState = currentSnapshot;
			ResetState(currentSnapshot);
			secondaryState = new HidReportState();
			ResetState(secondaryState);
			syncLock = new object();
			// Without an input thread, nothing subscribes and no reports are ever buffered.
			if (InputThreadManager.InputThread != null) {
				InputThreadManager.InputThread.ThreadUpdateEvent += OnThreadUpdate;
			}
		}
		public void ApplyUpdateLoop()
		{
			// The loop is selected before draining, so the buffered values land in that loop's
			// button set.
			buttonLoopSet.SetUpdateLoop(ReInput.currentUpdateLoop);
			ReadBufferedButtons(currentSnapshot);
			if (axisCalibration != null) axisCalibration.ProcessSample(ReInput.realTime);
		}
		public void ClearFrameFlags()
		{
			buttonLoopSet.Current.ClearWasTrueThisFrame();
		}
		public void EnableRecording()
		{
			recordingEnabled = true;
		}
		public void DisableRecording()
		{
			recordingEnabled = false;
			// Turning recording off also clears the stored state.
			ResetAll();
		}
		public void CopyFrom(ButtonInputReader other)
		{
			if (other == null) return;
			if (other == this) return;
			// Copying happens only between readers with the same button count.
			if (other.buttonCount != buttonCount) return;
			float time = ReInput.realTime;
			// Both readers stay locked for the whole copy, so neither thread can change either
			// side mid-copy.
			lock (syncLock) lock (other.syncLock) {
				buttonLoopSet.Import(other.buttonLoopSet);
				// Each state is copied by packing it into writeBuffer and unpacking it, which
				// stamps it with the current time.
				PackReport(other.currentSnapshot, time, writeBuffer);
				UnpackReport(writeBuffer, currentSnapshot);
				PackReport(other.secondaryState, time, writeBuffer);
				UnpackReport(writeBuffer, secondaryState);
				// The calibration is rebuilt around this reader's own snapshot, and currentState
				// is pointed to match.
				axisCalibration = AxisCalibration.Create(other.axisCalibration, currentSnapshot);
				if (axisCalibration != null) {
					currentState = axisCalibration.State;
				} else {
					currentState = currentSnapshot;
				}
				recordingEnabled = other.recordingEnabled;
			}
		}
		public void EnableRelativeAxisConversion(int axisMin, int axisMax, int axisZero, float eventTimeout)
		{
			// Replaces any earlier calibration.
			axisCalibration = new AxisCalibration(currentSnapshot, axisMin, axisMax, axisZero, eventTimeout);
			currentState = axisCalibration.State;
		}
		private bool disposed = default;
		private void OnThreadUpdate()
		{
			if (!recordingEnabled) return;
			float time;
			lock (syncLock) {
				try {
					Source.ReadState(secondaryState);
					time = ReInput.realTime;
				} catch {
					return;
				}
				PackReport(secondaryState, time, writeBuffer);
				reportBuffer.Write(writeBuffer, (268));
			}
		}
		private unsafe void ReadBufferedButtons(HidReportState state)
		{
int reportSize = 268;
// StartRead reports a byte count, and dividing by the fixed report size gives the number of
// reports. For example, 804 bytes means 3 reports.
int reportCount = this.reportBuffer.StartRead() / reportSize;
if (reportCount == 0) return;
var buttons = state.Buttons;
while (this.reportBuffer.Read() > 0) {
// All reports but the last copy only the leading button bytes (nonzero means pressed); the last
// one is fully unpacked. With 3 reports, the first two copy buttons only.
if (reportCount > 1) {
for (int i = 0; i < buttonCount; i++) buttons[i] = (this.readBuffer[i] == 0) ? false : true;
} else UnpackReport(readBuffer, state);
float time;
fixed(byte* tp = readBuffer) time = *((float*)(tp + 264));
// Each report's own timestamp, the float at byte 264, is applied to every button. This keeps
// presses and releases that happened between frames.
for (int i = 0; i < buttonCount; i++) buttonLoopSet.SetValue(i, buttons[i], time);
reportCount--;
}
		}
	}
}
