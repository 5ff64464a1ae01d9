/*
 * Turns raw joystick readings (hat angles, custom-calculation button and axis sources) into mapped
 * values, fills the hardware and controller descriptions handed to a bridged controller, and
 * handles disposal and ordering of joystick devices. A nested button reader captures button
 * snapshots from a host inside a thread update handler and writes each one, with a timestamp, as a
 * fixed 268-byte report into a report buffer. On the main update, UpdateButtons drains those
 * reports in order into the current update loop's button values, then advances any pending filter.
 * One lock per reader keeps pendingState, workBuffer and the report writes from being touched by
 * CopyFrom and the thread handler at the same time.
 */
using UnityEngine;
using System;
using Rewired;
using Rewired.Interfaces;
using Rewired.Utils.Interfaces;
using Rewired.Data.Mapping;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using Rewired.Platforms;

internal partial class JoystickInputManager : PlatformInputManager, IJoystickInputSource {
    private partial class JoystickDevice : Rewired.Interfaces.IInputManagerJoystick, IInputManagerJoystickPublic {
        /// <summary>
        /// Decides whether hat angle i, in hundredths of a degree with negative meaning centered,
        /// counts as direction slot j, where slot j sits at j*4500. FourWay needs an exact match;
        /// otherwise the angle must lie strictly within 9000 either side of the slot, e.g. j=2
        /// (9000) accepts 1..17999. Unknown controllers may have k rewritten, or be rejected, by
        /// the forced 4-way rule first.
        /// </summary>
        private bool MapHatValue(int i, int j, HatType k) {
            int l;
            if (i < 0) {
                return false;
            }
            if (hardwareMap.isUnknownController) {
                if (!Rewired.Utils.InputTools.HandleForced4WayHatsOnUnknownControllers(j, ref k)) {
                    return false;
                }
            }
            l = 4500;
            int m = j * l;
            int n;
            int o;
            if (k == HatType.FourWay) {
                n = 31500;
                o = 4500;
            }
            else {
                n = 27000;
                o = 9000;
            }
            if (k == HatType.FourWay && i != m) {
                return false;
            }
            // Wraps angles near a full turn for slot 0, so 31500 becomes -4500 and falls inside
            // slot 0's window.
            if (j == 0 && i > n) {
                i -= 36000;
            }
            if (i >= m + o || i <= m - o) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Splits a hat angle into one axis value. Positive gives the vertical part: above 27000 or
        /// below 9000 is 1, strictly between them is -1, and exactly 9000 or 27000 is 0. Any other
        /// direction gives the horizontal part: 0 to 18000 exclusive is 1, above 18000 is -1, and 0
        /// or 18000 is 0. For example, 4500 gives 1 for both.
        /// </summary>
        private float GetAxisDirectionValue(int i, AxisDirection j) {
            if (i < 0) {
                return 0;
            }
            if (j == AxisDirection.Positive) {
                if (i > 27000 || i < 9000) {
                    return 1;
                }
                if (i < 27000 && i > 9000) {
                    return -1;
                }
                return 0;
            }
            if (i > 0 && i < 18000) {
                return 1;
            }
            if (i > 18000) {
                return -1;
            }
            return 0;
        }
        /// <summary>
        /// Source type 0 is the button case. The index must be below both ButtonCount and 128
        /// before j is indexed; every rejection leaves k false.
        /// </summary>
        private bool TryReadCustomButtons(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData i, bool[] j, out bool k) {
            int l;
            k = false;
            if (i.sourceType != 0) {
                return false;
            }
            l = i.sourceButton;
            if (l < 0) {
                return false;
            }
            if (l >= ButtonCount) {
                return false;
            }
            if (l >= 128) {
                return false;
            }
            k = j[l];
            return true;
        }
        /// <summary>
        /// Source type 1 is the axis case, and only DirectInput axis codes 1 to 31 are read. The
        /// value is first clipped to the requested half range, then calibrated. Raw applies only
        /// the dead zone, and any other calibration type passes the value through unchanged while
        /// still returning true.
        /// </summary>
        private bool TryReadCustomAxis(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData i, out float j) {
            j = 0;
            if (i.sourceType != 1) {
                return false;
            }
            if (i.sourceAxis > 0) {
                if (i.sourceAxis < 32) {
                    j = ReadDirectInputAxis((DirectInputAxis)i.sourceAxis);
                    switch (i.sourceAxisRange) {
                        case AxisRange.Positive:
                            if (j < 0.0f) {
                                j = 0;
                            }
                            break;
                        case AxisRange.Negative:
                            if (j > 0.0f) {
                                j = 0;
                            }
                            break;
                    }
                    // Default calibration assumes a -1..1 span; Calibrated uses the source's own
                    // min and max.
                    if (i.axisCalibrationType == AxisCalibrationType.Default) {
                        j = InputTools.GetCalibratedAxisValueClamped(j, i.axisZero, -1.0f, 1.0f, i.axisDeadZone, i.invert, false, AxisSensitivityType.Multiplier, 1.0f, null);
                    }
                    else {
                        if (i.axisCalibrationType == AxisCalibrationType.Calibrated) {
                            j = InputTools.GetCalibratedAxisValueClamped(j, i.axisZero, i.axisMin, i.axisMax, i.axisDeadZone, i.invert, false, AxisSensitivityType.Multiplier, 1.0f, null);
                        }
                        else {
                            if (i.axisCalibrationType == AxisCalibrationType.Raw) {
                                if (i.axisDeadZone > 0.0f) {
                                    if (MathTools.Abs(j) <= i.axisDeadZone) {
                                        j = 0;
                                    }
                                }
                            }
                        }
                    }
                }
                else {
                    return false;
                }
            }
            else {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Maps the device kind to a control device type; any kind not listed here becomes Unknown.
        /// </summary>
        private ControlDeviceType GetControlDeviceType(ControllerKind i) {
            if (i == ControllerKind.RawCode19) {
                return ControlDeviceType.Joystick;
            }
            else {
                if (i == ControllerKind.RawCode20) {
                    return ControlDeviceType.Gamepad;
                }
                else {
                    if (i == ControllerKind.RawCode21) {
                        return ControlDeviceType.Wheel;
                    }
                    else {
                        if (i == ControllerKind.RawCode18) {
                            return ControlDeviceType.Remote;
                        }
                        else {
                            if (i == ControllerKind.RawCode23) {
                                return ControlDeviceType.CustomController;
                            }
                            else {
                                if (i == ControllerKind.RawCode22) {
                                    return ControlDeviceType.Mouse;
                                }
                                else {
                                    return ControlDeviceType.Unknown;
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// If no map is found, the error is logged and AxisCount and ButtonCount2 keep their
        /// previous values while hardwareMap stays null.
        /// </summary>
        private void LoadHardwareMap() {
            hardwareMap = getHardwareMap(CreateHardwareInfo());
            if (hardwareMap == null) {
                Rewired.Logger.LogError("Default hardware map not found!");
                return;
            }
            AxisCount = hardwareMap.axisCount;
            ButtonCount2 = hardwareMap.buttonCount;
        }
        /// <summary>
        /// Joins platform, input source, name, product id and device GUID with no separators before
        /// formatting. The Bluetooth name replaces the product name only when the device is
        /// Bluetooth and that name is non-empty.
        /// </summary>
        private string BuildHardwareIdentifier() {
            return InputTools.FormatHardwareIdentifierString(string.Format(
                "{0}{1}{2}{3}{4}",
                ReInput.currentPlatform.ToString(),
                InputSource.RawInput,
                this.IsBluetooth && !string.IsNullOrEmpty(this.BluetoothName) ? this.BluetoothName : this.ProductName,
                this.ProductId,
                this.DeviceGuid
            ));
        }
        /// <summary>
        /// Both source fields are set to RawInput, and a missing Bluetooth name is stored as an
        /// empty string rather than null.
        /// </summary>
        private void FillHardwareInfo(BridgedControllerHWInfo i) {
            i.inputManagerSource = InputSource.RawInput;
            i.inputSource = i.inputManagerSource;
            i.deviceType = GetControlDeviceType(this.DeviceKind);
            i.hardwareIdentifier = this.BuildHardwareIdentifier();
            i.hardwareAxisCount = this.HardwareAxisCount;
            i.hardwareButtonCount = this.ButtonCount;
            i.hardwareHatCount = this.HardwareHatCount;
            i.hw_productName = this.ProductName;
            i.hw_deviceGuid = this.instanceGuid;
            i.hw_productId = this.ProductId;
            i.hw_pidVid = new PidVid(this.DeviceGuid);
            i.hw_isBluetoothDevice = this.IsBluetooth;
            i.hw_bluetoothDeviceName = !string.IsNullOrEmpty(BluetoothName) ? BluetoothName : string.Empty;
            i.definitionMatchTag = MatchTag;
        }
        /// <summary>
        /// Fills the shared hardware fields first through the base-type view, then the
        /// controller-level fields. This reads hardwareMap, so LoadHardwareMap must have found a
        /// map.
        /// </summary>
        private void FillControllerInfo(BridgedController i) {
            this.FillHardwareInfo((BridgedControllerHWInfo)i);
            i.sourceJoystick = this;
            i.gameHardwareMap = this.hardwareMap.ToGameHardwareControllerMap();
            i.instanceName = this.InstanceName;
            i.productName = this.ProductName;
            i.isXInputDevice = this.IsXInputDevice;
            i.axisCount = this.AxisCount;
            i.buttonCount = this.ButtonCount2;
            i.unknownControllerHats = this.BuildUnknownHats();
            i.controllerTypeGuid = this.ControllerTypeGuid;
            i.controllerExtension = extension;
        }
        /// <summary>
        /// Only devices with an empty GUID get unknown-controller hats. There are two, each backed
        /// by eight button indices past the first 128: hat 0 uses 128–135 and hat 1 uses 136–143.
        /// </summary>
        private Rewired.UnknownControllerHat[] BuildUnknownHats() {
            if (!hasEmptyGuid) {
                return null;
            }
            Rewired.UnknownControllerHat[] result = new UnknownControllerHat[2];
            int i;
            for (i = 0; i < 2; i++) {
                int indexOffset = 128 + (i * 8);
                int[] buttonIndices = new int[]{
                    indexOffset + 0,
                    indexOffset + 1,
                    indexOffset + 2,
                    indexOffset + 3,
                    indexOffset + 4,
                    indexOffset + 5,
                    indexOffset + 6,
                    indexOffset + 7
                };
                result[i] = new UnknownControllerHat(new UnknownControllerHat.HatButtons(buttonIndices));
            }
            return result;
        }
        /// <summary>
        /// Explicit disposal releases the button reader and stops the finalizer from running a
        /// second pass.
        /// </summary>
        public void Dispose4() {
            Dispose3(true);
            GC.SuppressFinalize(this);
        }
        ~JoystickDevice() {
            Dispose3(false);
        }
        
        /// <summary>
        /// isDirty serves as the disposed flag, so repeated calls do nothing. The button reader is
        /// disposed only on the explicit path, since the finalizer path (false) must not touch
        /// other managed objects.
        /// </summary>
        protected virtual void Dispose3(bool i) {
            if (isDirty) {
                return;
            }
            if (i && ButtonReader != null) {
                ButtonReader.Dispose();
            }
            isDirty = true;
        }
        /// <summary>
        /// Ascending order by inputManagerIndex, in the shape a sort comparison delegate expects;
        /// equal indices compare as 0.
        /// </summary>
        public static int CompareBySortOrder(JoystickDevice i, JoystickDevice j) {
            if (i.inputManagerIndex < j.inputManagerIndex) {
                return -1;
            }
            if (i.inputManagerIndex > j.inputManagerIndex) {
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// Ascending order by priority, with ties returning 0.
        /// </summary>
        public static int CompareByPriority(JoystickDevice i, JoystickDevice j) {
            if (i.priority < j.priority) {
                return -1;
            }
            if (i.priority > j.priority) {
                return 1;
            }
            return 0;
        }
    }
    private partial class ButtonStateReader : IDisposable {
        private readonly int buttonCount;
        /// <summary>
        /// Reads through the current update loop's value set, so the result depends on the last
        /// SetUpdateLoop call in UpdateButtons.
        /// </summary>
        public bool[] ButtonValues { get { return this.buttonLoop.Current.effectiveValue; } }
        public readonly JoystickHost Host;
        private readonly ButtonLoopSet buttonLoop;
        /// <summary>
        /// Holds 268-byte reports: one byte per button from offset 0 and a float timestamp at
        /// offset 264.
        /// </summary>
        private readonly DualRingReportBuffer reportBuffer;
        private readonly ButtonSnapshot activeState;
        private AxisFilter pendingChange;
        private readonly ButtonSnapshot pendingState;
        private readonly object syncLock;
        /// <summary>
        /// Aliases the report buffer's read area; ReadReports decodes each report from here after
        /// Read.
        /// </summary>
        private byte[] readBuffer;
        private byte[] workBuffer;
        private bool isPaused;
        private ButtonSnapshot currentState;
        public ButtonSnapshot CurrentState { get { return this.currentState; } }
        private bool disposed;
        /// <summary>
        /// currentState starts as activeState and changes only when a pending filter is set or
        /// copied. The thread handler is attached only if an input host instance exists at
        /// construction.
        /// </summary>
        public ButtonStateReader(JoystickHost source, Config.UpdateLoopSetting updateLoops) {
            Host = source;
            buttonCount = source.Info.ButtonCount;
            reportBuffer = new DualRingReportBuffer(268, 25);
            buttonLoop = new ButtonLoopSet(updateLoops, buttonCount);
            readBuffer = reportBuffer.ReadBuffer;
            workBuffer = new byte[268];
            activeState = new ButtonSnapshot();
            currentState = activeState;
            ResetState(activeState);
            pendingState = new ButtonSnapshot();
            ResetState(pendingState);
            syncLock = new object();
            if (InputHost.Instance != null) {
                InputHost.Instance.ThreadUpdateEvent += OnThreadUpdate;
            }
        }
        /// <summary>
        /// Selects the active update loop before draining reports, so buffered presses are recorded
        /// into that loop's values; the filter then advances on real time.
        /// </summary>
        public void UpdateButtons() {
            buttonLoop.SetUpdateLoop(ReInput.currentUpdateLoop);
            ReadReports(activeState);
            if (pendingChange != null) {
                pendingChange.Update2(ReInput.realTime);
            }
        }
        public void ResetFrameFlags() {
            buttonLoop.Current.ClearWasTrueThisFrame();
        }
        public void Pause() {
            isPaused = true;
        }
        /// <summary>
        /// States are cleared on resume so values captured before the pause are not carried over.
        /// </summary>
        public void Resume() {
            isPaused = false;
            ClearStates();
        }
        /// <summary>
        /// Copies are skipped for null, self, or a reader with a different button count. Both
        /// snapshots go through serialize and deserialize in workBuffer, stamped with the current
        /// time, while both locks are held.
        /// </summary>
        public void CopyFrom(ButtonStateReader i) {
            if (i == null) {
                return;
            }
            if (i == this) {
                return;
            }
            if (i.buttonCount != buttonCount) {
                return;
            }
            float time = ReInput.realTime;
            lock (syncLock) {
                lock (i.syncLock) {
                    buttonLoop.Import(i.buttonLoop);
                    SerializeState(i.activeState, time, workBuffer);
                    DeserializeState(workBuffer, activeState);
                    SerializeState(i.pendingState, time, workBuffer);
                    DeserializeState(workBuffer, pendingState);
                    // The filter is rebuilt against this reader's own activeState, and
                    // CurrentState follows its target when one exists.
                    pendingChange = AxisFilter.Create(i.pendingChange, activeState);
                    if (pendingChange != null) {
                        currentState = pendingChange.TargetState;
                    }
                    isPaused = i.isPaused;
                }
            }
        }
        /// <summary>
        /// While the filter runs, CurrentState reports the filter's target rather than activeState.
        /// </summary>
        public void SetPendingChange(int i, int j, int k, float l) {
            pendingChange = new AxisFilter(activeState, i, j, k, l);
            currentState = pendingChange.TargetState;
        }
        private void OnThreadUpdate() {
            if (!isPaused) {
                return;
            }
            float time;
            // If reading the host or the time throws, no report is written for this tick.
            lock (syncLock) {
                try {
                    Host.ReadButtons(pendingState);
                    time = ReInput.realTime;
                }
                catch {
                    return;
                }
                // Serialization into workBuffer happens under the lock because CopyFrom uses the
                // same buffer.
                SerializeState(pendingState, time, workBuffer);
                reportBuffer.Write(workBuffer, 268);
            }
        }
        /// <summary>
        /// StartRead yields a byte count, so count is the number of whole reports; e.g. 536 bytes
        /// gives 2. Earlier reports copy only their button bytes into the snapshot, and the last
        /// one is fully deserialized.
        /// </summary>
        private unsafe void ReadReports(ButtonSnapshot i) {
            int count = reportBuffer.StartRead() / 268;
            if (count == 0) {
                return;
            }
            bool[] buttonStates = i.Buttons;
            while (reportBuffer.Read() > 0) {
                int j;
                if (count > 1) {
                    for (j = 0; j < buttonCount; j++) {
                        buttonStates[j] = readBuffer[j] != 0;
                    }
                }
                else {
                    DeserializeState(readBuffer, i);
                }
                float time;
                fixed (byte* ptr = readBuffer) {
                    time = *(float*)(ptr + 264);
                }
                // Each report's buttons are recorded with that report's own timestamp, so changes
                // between frames keep their order.
                for (j = 0; j < buttonCount; j++) {
                    buttonLoop.SetValue(j, buttonStates[j], time);
                }
                count--;
            }
        }
    }
}
