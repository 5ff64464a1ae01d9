/*
 * Covers two nested classes of the joystick input manager. JoystickDevice handles disposal,
 * ordering comparers and decoding of hat (POV) values in hundredths of a degree into directions
 * and axis values, plus reading custom button and axis sources. It also describes the device to a
 * bridged controller through its hardware map. DirectInputMapping keeps two controller reports. A
 * background thread-hub callback reads into the secondary report and packs it into a ring buffer
 * under SyncLock. RunThreadUpdate, on the update-loop side, passes the primary report to
 * ReadReports and then advances the optional AxisFilter, whose state then serves as ActiveReport.
 */
using System;
using Rewired;
using Rewired.Config;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

internal partial class JoystickInputManager : PlatformInputManager, IDirectInputSource {

    private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic {

        // public methods

        public void Dispose3() {
            // Disposes managed resources, then suppresses the finalizer so Dispose2 does not run a
            // second time from it.
            Dispose2(true);
            GC.SuppressFinalize(this);
        }

        ~JoystickDevice() {
            // Passes false so the finalizer leaves InputMap alone, as it is a managed object.
            Dispose2(false);
        }

        protected virtual void Dispose2(bool disposing) {
            // Makes repeated disposal a no-op.
            if (IsDisposed) return;
            if (disposing) {
                if (InputMap != null) InputMap.Dispose();
            }
            IsDisposed = true;
        }

        /// <summary>
        /// Returns -1, 0 or 1 for use as a sort comparison; equal SortOrder values give 0, so the
        /// sort algorithm decides their relative order.
        /// </summary>
        public static int CompareBySortOrder(JoystickDevice a, JoystickDevice b) {
            if (a.SortOrder < b.SortOrder) return -1;
            if (a.SortOrder > b.SortOrder) return 1;
            return 0;
        }

        public static int CompareBySortPriority(JoystickDevice a, JoystickDevice b) {
            if (a.SortPriority < b.SortPriority) return -1;
            if (a.SortPriority > b.SortPriority) return 1;
            return 0;
        }

        // helpers

        private bool IsHatDirectionActive(int value, int direction, HatType hatType) {
            // A negative POV value means the hat is centered.
            if (value < 0) return false;   // ignore centered state
            // For unknown controllers the helper may rewrite hatType by ref; if it returns false
            // the direction is reported inactive.
            if (HardwareMap.isUnknownController && !InputTools.HandleForced4WayHatsOnUnknownControllers(direction, ref hatType)) return false;
            const int directionStep = 4500;
            // Direction index times 4500 gives its center angle, e.g. direction 2 gives 9000.
            int center = directionStep * direction;
            int wrapThreshold;
            int range;
            if (hatType == HatType.Standard) {
                // A Standard hat only activates on an exact angle match, so the range test below
                // only confirms it.
                if (value != center) return false; // Standard hat type must match the direction exactly
                wrapThreshold = 31500;
                range = 4500;
            } else {
                // Other hat types accept anything strictly within 9000 of the center, e.g.
                // direction 2 accepts 0 < value < 18000, so the diagonal 4500 also activates it.
                wrapThreshold = 27000;
                range = 9000;
            }
            // Lets angles just below 36000 count for direction 0, e.g. 31500 becomes -4500, inside
            // (-9000, 9000).
            if (direction == 0 && value > wrapThreshold) value -= 36000; // wrap around for the first direction
            if (value < center + range && value > center - range) return true;
            return false;
        }

        private float GetHatAxisValue(int value, AxisDirection axisDirection) {
            // Vertical gives 1 below 9000 or above 27000 and -1 strictly between; exactly 9000 or
            // 27000 falls through to 0. Horizontal gives 1 for 0 < value < 18000 and -1 above
            // 18000; 0 and 18000 give 0.
            if (value < 0) return 0.0f; // ignore centered state
            if (axisDirection == AxisDirection.Positive) { // vertical
                if (value < 9000 || value > 27000) return 1.0f;
                if (value < 27000 && value > 9000) return -1.0f;
            } else { // horizontal
                if (value > 0 && value < 18000) return 1.0f;
                if (value > 18000) return -1.0f;
            }
            return 0.0f;
        }

        // Allow for custom data sources
        private bool TryGetCustomButtonValue(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData sourceData, bool[] buttonValues, out bool value) {
            value = false;
            if (sourceData.sourceType != CustomCalculationSourceType.Button) return false;
            int sourceIndex = sourceData.sourceButton;
            // The index must fit both the device's button count and 128; otherwise the result is
            // false with value false.
            if (sourceIndex < 0 || sourceIndex >= ButtonCount2 || sourceIndex >= 128) return false;
            value = buttonValues[sourceIndex];
            return true;
        }

        private bool TryGetCustomAxisValue(HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData sourceData, out float value) {
            value = 0.0f;

            if (sourceData.sourceType != CustomCalculationSourceType.Axis) return false;

            // Only axis indices 1 through 31 are read; 0 and anything from 32 up return false.
            if (sourceData.sourceAxis > 0 && sourceData.sourceAxis < 32) {
                value = ReadDirectInputAxis((DirectInputAxis)sourceData.sourceAxis);
                // The range clamp happens before calibration, e.g. with a Positive range a reading
                // of -0.4 becomes 0.
                switch(sourceData.sourceAxisRange) {
                    case AxisRange.Positive:
                        if (value < 0.0f) value = 0.0f;
                        break;
                    case AxisRange.Negative:
                        if (value > 0.0f) value = 0.0f;
                        break;
                }
                // Default calibrates over -1..1 and MinMax over the source's own min and max, both
                // with its zero, dead zone and invert. DeadZone only zeroes values inside the dead
                // zone and ignores invert. Any other type keeps the clamped reading, and true is
                // still returned.
                switch(sourceData.axisCalibrationType) {
                    case AxisCalibrationType.Default:
                        value = InputTools.GetCalibratedAxisValueClamped(value, sourceData.axisZero, -1.0f, 1.0f, sourceData.axisDeadZone, sourceData.invert, false, AxisSensitivityType.Linear, 1.0f, null);
                        break;
                    case AxisCalibrationType.DeadZone:
                        if (sourceData.axisDeadZone > 0.0f && MathTools.Abs(value) <= sourceData.axisDeadZone) value = 0.0f;
                        break;
                    case AxisCalibrationType.MinMax:
                        value = InputTools.GetCalibratedAxisValueClamped(value, sourceData.axisZero, sourceData.axisMin, sourceData.axisMax, sourceData.axisDeadZone, sourceData.invert, false, AxisSensitivityType.Linear, 1.0f, null);
                        break;
                }
                return true;
            }
            return false;
        }

        private ControlDeviceType ToControlDeviceType(ConnectionKind kind) {
            // Any connection kind not listed maps to Unknown.
            if (kind == ConnectionKind.Slot19) return ControlDeviceType.Wheel;
            if (kind == ConnectionKind.Slot20) return ControlDeviceType.Sim;
            if (kind == ConnectionKind.Slot21) return ControlDeviceType.Gamepad;
            if (kind == ConnectionKind.Slot18) return ControlDeviceType.LightGun;
            if (kind == ConnectionKind.Slot23) return ControlDeviceType.Rudder;
            if (kind == ConnectionKind.Slot22) return ControlDeviceType.Throttle;
            return ControlDeviceType.Unknown;
        }

        private void LoadHardwareMap() {
            // If the factory returns null, an error is logged and AxisCount and ButtonCount keep
            // their previous values.
            HardwareMap = HardwareMapFactory(CreateHardwareInfo());
            if (HardwareMap == null) {
                Logger.LogError("Default hardware map not found!");
                return;
            }
            AxisCount =
                HardwareMap.axisCount;
            ButtonCount =
                HardwareMap.buttonCount;
        }

        private void ResetState() {
        }

        private string BuildHardwareIdentifier() {
            // Joins platform, the RawInput source name, the Bluetooth name (if the device is
            // Bluetooth and has one) or else the product name, product id and PID/VID with no
            // separators, then normalizes the result.
            return InputTools.FormatHardwareIdentifierString(
                string.Format(
                    "{0}{1}{2}{3}{4}",
                    ReInput.currentPlatform.ToString(),
                    InputSource.RawInput,
                    (IsBluetooth && !string.IsNullOrEmpty(BluetoothName)) ?
                        BluetoothName : // use the bluetooth device name if one is specified
                        ProductName,
                    ProductId,
                    HardwarePidVid
                )
            );
        }

        private void FillHardwareInfo(BridgedControllerHWInfo hwInfo) {
            hwInfo.inputManagerSource = InputSource.RawInput;
            hwInfo.hw_isBluetoothDevice = IsBluetooth;
            // A null Bluetooth name is stored as an empty string.
            hwInfo.hw_bluetoothDeviceName = !string.IsNullOrEmpty(BluetoothName) ?
                BluetoothName :
                string.Empty;
            hwInfo.definitionMatchTag = DefinitionTag;
            // inputSource mirrors inputManagerSource, so both are RawInput.
            hwInfo.inputSource = hwInfo.inputManagerSource;
            hwInfo.deviceType = ToControlDeviceType(DeviceKind);
            hwInfo.hardwareIdentifier = BuildHardwareIdentifier();
            // The hardware counts come from HardwareAxisCount and ButtonCount2. FillControllerInfo
            // later sets axisCount and buttonCount from the hardware map's counts.
            hwInfo.hardwareAxisCount = HardwareAxisCount;
            hwInfo.hardwareButtonCount = ButtonCount2;
            hwInfo.hardwareHatCount = HardwareHatCount;
            hwInfo.hw_productName = ProductName;
            hwInfo.hw_deviceGuid = instanceGuid;
            hwInfo.hw_productId = ProductId;
            hwInfo.hw_pidVid = new PidVid(HardwarePidVid);
        }

        private void FillControllerInfo(BridgedController controller) {
            // The controller is filled as hardware info first, then given the controller-level
            // fields.
            FillHardwareInfo(controller);
            controller.sourceJoystick = this;
            // HardwareMap must be non-null here, so LoadHardwareMap must have found a map.
            controller.gameHardwareMap = HardwareMap.ToGameHardwareControllerMap();
            controller.instanceName = InstanceName;
            controller.productName = ProductName;
            controller.isXInputDevice = IsXInputDevice;
            controller.axisCount = AxisCount;
            controller.buttonCount = ButtonCount;
            controller.unknownControllerHats = BuildUnknownHats();
            controller.controllerTypeGuid = ControllerTypeGuid;
            controller.controllerExtension = extension;
        }

        private void ClearAxesAndButtons() {
            int count = 0;

            // Axes
            while (count < AxisCount) {
                // Only the first AxisCount entries are zeroed, so the array must be at least that
                // long; the same holds for ButtonStates.
                AxisValues[count] = 0.0f;
                count++;
            }

            // Buttons
            count = 0;
            while (count < ButtonCount) {
                ButtonStates[count] = false;
                count++;
            }
        }

        private UnknownControllerHat[] BuildUnknownHats() {
            // Returns null until the hats are initialized, so unknown controllers then get no hat
            // data.
            if (!HatsInitialized) return null;
            var unknownControllerHats = new UnknownControllerHat[2];
            int i = 0;
            while (i < 2) {
                // Each of the two hats takes eight virtual buttons after the first 128: hat 0 uses
                // 128–135, hat 1 uses 136–143.
                int button = 128 + (i * 8);
                int[] hatButtons = new int[] {
                    0 + button,
                    1 + button,
                    2 + button,
                    3 + button,
                    4 + button,
                    5 + button,
                    6 + button,
                    7 + button
                };
                var hatButtons_sb = new UnknownControllerHat.HatButtons(hatButtons);
                unknownControllerHats[i] = new UnknownControllerHat(hatButtons_sb);
                i++;
            }
            return unknownControllerHats;
        }

    }

    private partial class DirectInputMapping : IDisposable {

        private const int PrimaryRingCount = 2;
        private const int SecondaryRingCount = 2;
        private const int ButtonCapacity = 128;
        private const int NoOffset = 0;
        private const int ReportOffsetStart = 264;
        /// <summary>
        /// Size in bytes of one packed report; the ring buffer below holds 25 of them.
        /// </summary>
        private const int ReportBufferLength = 268;

        /// <summary>
        /// Taken from the source descriptor; CopyFrom only copies between mappings that share it.
        /// </summary>
        private readonly int SourceSequence;
        private readonly ButtonLoopSet ButtonLoops;
        private readonly DualRingReportBuffer ReportBuffer;
        public readonly JoystickDeviceSource Source;
        private readonly ControllerState2 PrimaryReport;
        private AxisFilter CurrentSnapshot;
        private readonly ControllerState2 SecondaryReport;
        /// <summary>
        /// Guards SecondaryReport and WriteBuffer between the thread callback and CopyFrom.
        /// </summary>
        private readonly object SyncLock;
        private byte[] PrimaryBuffer;
        private byte[] WriteBuffer;
        private bool IsReadingEnabled;
        private ControllerState2 ActiveReport;
        private bool IsDisposed;

        // public properties
        public bool[] ButtonEffectiveValues { get { return ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)ButtonLoops).Current.effectiveValue; } }
        public ControllerState2 ActiveReportView { get { return ActiveReport; } }

        public DirectInputMapping(JoystickDeviceSource source, UpdateLoopSetting updateLoops) {
            Source = source;
            SourceSequence = source.Descriptor.SequenceId;
            // Ring of 25 packed reports of 268 bytes each.
            ReportBuffer = new DualRingReportBuffer(ReportBufferLength, 25);
            ButtonLoops = new ButtonLoopSet(updateLoops, SourceSequence);
            PrimaryBuffer = ReportBuffer.ReadBuffer;
            WriteBuffer = new byte[ReportBufferLength];
            PrimaryReport = new ControllerState2();
            ActiveReport = PrimaryReport;
            // Both reports start reset, so ActiveReport is valid before any read.
            ResetState(PrimaryReport);
            SecondaryReport = new ControllerState2();
            ResetState(SecondaryReport);
            SyncLock = new object();
            // Subscribes only if the hub exists at construction; otherwise OnThreadUpdate never
            // runs for this mapping.
            if (JoystickThreadHub.Instance != null) {
                JoystickThreadHub.Instance.ThreadUpdateEvent += OnThreadUpdate;
            }
        }

        // public methods

        public void RunThreadUpdate() {
            ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)ButtonLoops).SetUpdateLoop(ReInput.currentUpdateLoop);
            // The primary report is filled from buffered reports before the filter advances, so
            // the filter sees this frame's data.
            ReadReports(PrimaryReport);
            if (CurrentSnapshot != null) {
                // The filter is advanced with the current real time.
                CurrentSnapshot.UpdateState(ReInput.realTime);
            }
        }

        public void ClearButtonFrameFlags() {
            ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)ButtonLoops).Current.ClearWasTrueThisFrame();
        }

        public void EnableReading() {
            IsReadingEnabled = true;
        }

        public void DisableReading() {
            // Clearing states on disable keeps stale values from persisting while thread reads are
            // skipped.
            IsReadingEnabled = false;
            ClearStates();
        }

        public void CopyFrom(DirectInputMapping other) {
            // Copying is a no-op for null, for itself, or for a mapping of another source
            // sequence.
            if (other == null) return;
            if (other == this) return;
            if (other.SourceSequence != SourceSequence) return;

            float time = ReInput.realTime;
            lock (SyncLock) {
                lock (other.SyncLock) {
                    ButtonLoops.Import(other.ButtonLoops);
                    // Each report is copied by packing it into this mapping's WriteBuffer and
                    // unpacking it, stamped with the current time.
                    PackState(other.PrimaryReport, time, WriteBuffer);
                    UnpackState(WriteBuffer, PrimaryReport);
                    PackState(other.SecondaryReport, time, WriteBuffer);
                    UnpackState(WriteBuffer, SecondaryReport);
                    // The filter is rebuilt on this mapping's own primary report, and ActiveReport
                    // follows its state or falls back to the primary report.
                    CurrentSnapshot = AxisFilter.Create(other.CurrentSnapshot, PrimaryReport);
                    if (CurrentSnapshot != null) {
                        ActiveReport = CurrentSnapshot.CurrentState;
                    } else {
                        ActiveReport = PrimaryReport;
                    }
                    IsReadingEnabled = other.IsReadingEnabled;
                }
            }
        }

        public void SetSnapshot(int first, int second, int third, float value) {
            // Replaces any existing filter; ActiveReport then reads from the filter's state.
            CurrentSnapshot = new AxisFilter(PrimaryReport, first, second, third, value);
            ActiveReport = CurrentSnapshot.CurrentState;
        }

        // helpers

        private void OnThreadUpdate() {
            // Checked before taking the lock, so disabled mappings do no work.
            if (!IsReadingEnabled) return;
            lock (SyncLock) {
                float time;
                // If ReadState throws, this update is dropped and nothing is written to the ring.
                try {
                    Source.ReadState(SecondaryReport);
                    time = ReInput.realTime;
                } catch {
                    return;
                }
                // Packing and writing happen under the lock, so CopyFrom cannot reuse WriteBuffer
                // in between.
                PackState(SecondaryReport, time, WriteBuffer);
                ReportBuffer.Write(WriteBuffer, ReportBufferLength);
            }
        }

    }
}
