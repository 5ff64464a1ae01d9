/*
 * Turns a joystick's raw reports into per-frame axis and button arrays, using a button report pump
 * and a hardware joystick map. InitializeDevice takes its counts from the hardware fields, loads
 * the map, sizes the value arrays, enables the reader and runs a first Update, so those hardware
 * fields must be set before it is called. Each Update refreshes the reader, passes its button
 * states and hat values through the map's RawInput or DirectInput axis and button lists, then
 * clears the reader's frame flags. FillData copies the result into a ControllerDataUpdater.
 * GetSimilarity and CopyFrom let a reconnected instance take over an older instance's ids and
 * values, and the start, pause and resume methods forward to the reader's report sink.
 */
using System;

using Rewired;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Data.Mapping.HardwareJoystickMap;

internal partial class BufferedPlatformInput {

    /// <summary>
    /// Implements a Windows joystick device.
    /// </summary>
    private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic {

        /// <summary>
        /// Backs rewiredId; the constructor sets it to -1 and it stays there until something
        /// assigns it.
        /// </summary>
        private int rewiredIdValue;
        /// <summary>
        /// Backs inputManagerId and systemId; it starts at -1, and any negative value makes
        /// systemId null.
        /// </summary>
        private int SortOrder;

        public Guid ControllerTypeGuid;
        public string controllerName;

        // Readonly references

        public readonly ButtonReportPump ButtonReader;

        public IDirectInputDevice hardwareDescriptor;
        public DeviceKind DeviceKind;
        public string InstanceName;
        public string ProductName;
        public int ProductId;
        public Guid instanceGuidValue;
        public Guid PidVidGuid;
        public Guid hashGuid;
        public int HardwareIndex;
        public bool IsBluetooth;
        public string BluetoothName;
        public string DefinitionTag;
        public int AxisCount;
        public int ButtonCount;
        public int HardwareAxisCount;
        public int ButtonStateLimit;
        public int HardwareHatCount;
        public bool IsXInput;

        /// <summary>
        /// Created in InitializeDevice with length AxisCount, so CopyFrom and FillData need an
        /// initialized device.
        /// </summary>
        private float[] AxisValues;
        /// <summary>
        /// Created in InitializeDevice with length ButtonCount, plain buttons first and then the
        /// hat slots.
        /// </summary>
        private bool[] ButtonValues;

        private HardwareJoystickMap_InputManager HardwareMap;
        private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> HardwareMapFactory;

        /// <summary>
        /// Set true only when the loaded map's identifier guid is Guid.Empty.
        /// </summary>
        private bool HasNoUnknownHats;
        private bool hasInput;
        /// <summary>
        /// Becomes true the first time an axis reads non-zero and is never cleared here; only
        /// CopyFrom can overwrite it.
        /// </summary>
        private bool IsDisposed;

        [CustomObfuscation(rename = false)]
        public int rewiredId {
            get { return rewiredIdValue; }
            set { rewiredIdValue = value; }
        }

        [CustomObfuscation(rename = false)]
        public int inputManagerId {
            get { return SortOrder; }
            set { SortOrder = value; }
        }

        [CustomObfuscation(rename = false)]
        public string name {
            get {
                // Uses the map's name unless it is the placeholder "Unknown Controller". In that
                // case a Bluetooth device with a non-empty BluetoothName uses that name, and any
                // other device uses ProductName.
                if (controllerName != "Unknown Controller") return controllerName;
                if (IsBluetooth && !string.IsNullOrEmpty(BluetoothName)) return BluetoothName;
                return ProductName;
            }
        }

        [CustomObfuscation(rename = false)]
        public long? systemId {
            get {
                // A negative sort order, such as the -1 set by the constructor, is reported as
                // having no system id.
                if (SortOrder < 0) return null;
                return (long)SortOrder;
            }
        }

        [CustomObfuscation(rename = false)]
        public int unityId {
            get { return 0; }
        }

        [CustomObfuscation(rename = false)]
        public Controller.Extension extension {
            get { return null; }
        }

        [CustomObfuscation(rename = false)]
        public Guid instanceGuid {
            get { return instanceGuidValue; }
        }

        [CustomObfuscation(rename = false)]
        public Guid persistentGuid {
            // Returns the same value as instanceGuid.
            get { return instanceGuid; }
        }

        /// <summary>
        /// Vibration is not supported here; this method and StopVibration do nothing.
        /// </summary>
        [CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex) {
        }

        [CustomObfuscation(rename = false)]
        public void StopVibration() {
        }

        public JoystickDevice(ButtonReportPump sourceJoystick, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager) {
            this.ButtonReader = sourceJoystick;
            this.HardwareMapFactory = getHardwareJoystickMap_InputManager;
            SortOrder = -1;
            rewiredIdValue = -1;
        }

        public void InitializeDevice() {
            // The hash comes only from product name and the PID/VID guid, so two units of the same
            // model get the same hashGuid; GetSimilarity treats that as the weak match.
            hashGuid = MiscTools.CreateGuidHashSHA1(ProductName + PidVidGuid.ToString());

            AxisCount = HardwareAxisCount;
            // Each hat takes 8 button slots after the plain buttons, e.g. 12 buttons and 1 hat
            // give 12 + 1*8 = 20 buttons.
            ButtonCount = ButtonStateLimit + HardwareHatCount * 8;

            // Must run before the next lines, which read the identifier and name from HardwareMap.
            LoadHardwareMap();

            ControllerTypeGuid = HardwareMap.hardwareMapIdentifier.guid;
            controllerName = HardwareMap.controllerName;
            HasNoUnknownHats = ControllerTypeGuid == Guid.Empty;

            AxisValues = new float[AxisCount];
            ButtonValues = new bool[ButtonCount];

            // The reader is enabled before the first Update so that the initial values come from a
            // live report.
            ButtonReader.Enable();

            Update();
        }

        /// <summary>
        /// Initializes the controller with data from another instance.
        /// </summary>
        public void CopyFrom(JoystickDevice o) {
            if (o == null) return;
            SortOrder = o.SortOrder;
            rewiredIdValue = o.rewiredIdValue;

            // When the two devices have different layouts, only the overlapping prefix is copied,
            // e.g. 6 and 4 axes copy indices 0 to 3; the other array must also have been created.
            int count = MathTools.Min(AxisValues.Length, o.AxisValues.Length);
            for (int i = 0; i < count; i++) {
                AxisValues[i] = o.AxisValues[i];
            }

            count = MathTools.Min(ButtonValues.Length, o.ButtonValues.Length);
            for (int i = 0; i < count; i++) {
                ButtonValues[i] = o.ButtonValues[i];
            }

            hasInput = o.hasInput;

            // The reader's state moves over too, so a reconnected device carries on from where the
            // old instance was.
            ButtonReader.ImportFrom(o.ButtonReader);
        }

        /// <summary>
        /// Should be called once per update.
        /// </summary>
        [CustomObfuscation(rename = false)]
        public void Update() {
            // Must come first, so that ButtonStates and the hat values read below belong to this
            // frame.
            ButtonReader.UpdateButtons();

            bool[] buttonValues = ButtonReader.ButtonStates;
            int[] povValues = ButtonReader.ReportSource.HatValues;

            // Axes
            UpdateAxisValues(buttonValues, povValues);

            // Buttons and POVs
            UpdateButtonValues(buttonValues, povValues);

            // Cleared only after both the axis and button passes, so both passes see the same
            // frame flags.
            ButtonReader.ClearFrameFlags();
        }

        /// <summary>
        /// Copies the values for this controller into the data updater.
        /// This call should follow Update().
        /// </summary>
        [CustomObfuscation(rename = false)]
        public void FillData(ControllerDataUpdater dataUpdater) {

            // The updater must have exactly this device's counts; any mismatch throws instead of
            // copying only part of the data.
            if (!(AxisCount == dataUpdater.axisCount && ButtonCount == dataUpdater.buttonCount)) throw new Exception("This controller signature does not match the data object!");

            // Get axes
            for (int i = 0; i < AxisCount; i++) {
                dataUpdater.axisValues[i] = AxisValues[i];
            }

            // Get buttons and POVs
            for (int i = 0; i < ButtonCount; i++) {
                dataUpdater.buttonValues[i] = ButtonValues[i];
            }

            // Only ever raises the updater's flag and never clears it, so the flag stays set once
            // any axis has moved.
            if (hasInput) {
                if (!dataUpdater.hasReceivedInput) {
                    dataUpdater.hasReceivedInput = true;
                }
            }
        }

        /// <summary>
        /// Does this controller match another controller? Used for finding when a controller has been disconnected and a new instance reconnected.
        /// </summary>
        public int GetSimilarity(JoystickDevice controller) {
            // A matching rewiredId scores 2 before any layout check. Otherwise the axis, button
            // and hat counts must all match, and then an equal instance guid scores 2, an equal
            // hash scores 1 and anything else scores 0. For example, the same model on a new
            // instance with the same layout scores 1.
            if (controller.rewiredIdValue == rewiredIdValue) return 2;
            if (HardwareAxisCount != controller.HardwareAxisCount) return 0;
            if (ButtonStateLimit != controller.ButtonStateLimit) return 0;
            if (HardwareHatCount != controller.HardwareHatCount) return 0;
            if (controller.instanceGuid == instanceGuid) return 2;
            if (controller.hashGuid == hashGuid) return 1;
            return 0;
        }

        /// <summary>
        /// Builds a fresh info object, filled by PopulateControllerInfo, the same method that
        /// ToBridgedController uses.
        /// </summary>
        private BridgedControllerHWInfo CreateHardwareInfo() {
            BridgedControllerHWInfo info = new BridgedControllerHWInfo();
            PopulateControllerInfo(info);
            return info;
        }

        #region Joystick Interface Implementation

        [CustomObfuscation(rename = false)]
        public BridgedController ToBridgedController() {
            BridgedController controller = new BridgedController();
            PopulateControllerInfo(controller);
            return controller;
        }

        [CustomObfuscation(rename = false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() {
            return new ControllerDisconnectedEventArgs(rewiredIdValue);
        }

        /// <summary>
        /// Any exception from Acquire counts as a failed start and returns false instead of
        /// propagating.
        /// </summary>
        public bool TryStartDevice() {
            try {
                ButtonReader.ReportSink.Acquire();
            } catch {
                return false;
            }
            return true;
        }

        public void PauseDevice() {
            try {
                // The sink may be null; that, and any exception from a disconnected device, leaves
                // the device as it was.
                if (ButtonReader.ReportSink != null) {
                    ButtonReader.ReportSink.PauseDevice();
                }
            } catch {
                // disconnected so nothing to do
            }
        }

        public void ResumeDevice() {
            try {
                if (ButtonReader.ReportSink != null) {
                    ButtonReader.ReportSink.ResumeDevice();
                }
            } catch {
                // disconnected so nothing to do
            }
        }

        #endregion

        #region Private Functions

        private void UpdateAxisValues(bool[] buttonVals, int[] povVals) {
            // A device with no axes skips the map entirely.
            if (AxisCount <= 0) return;
            // Only RawInput and DirectInput maps are read; for any other platform AxisValues keeps
            // its previous values.
            switch (HardwareMap.map.platform) {
                case InputPlatform.RawInput:
                    Platform_RawInput_Base raw = (Platform_RawInput_Base)HardwareMap.map;
                    Platform_RawInput_Base.Axis[] axes_raw = raw.Axes_orig;
                    // A map without an axis list leaves every axis value unchanged.
                    if (axes_raw == null) break;
                    for (int i = 0; i < axes_raw.Length; i++) {
                        ReadAxis(axes_raw[i], i, buttonVals, povVals);
                    }
                    break;
                case InputPlatform.DirectInput:
                    Platform_DirectInput_Base di = (Platform_DirectInput_Base)HardwareMap.map;
                    Platform_DirectInput_Base.Axis[] axes_di = di.Axes_orig;
                    if (axes_di == null) break;
                    for (int i = 0; i < axes_di.Length; i++) {
                        ReadAxis(axes_di[i], i, buttonVals, povVals);
                    }
                    break;
            }
        }

        private void ReadAxis(Platform_RawOrDirectInput.Axis_Base axis, int axisIndex, bool[] buttonVals, int[] povVals) {
            // Throws if the map lists more axes than the device reported; if it lists fewer, the
            // trailing values are never written.
            if (axisIndex >= AxisCount) throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
            AxisValues[axisIndex] = ReadAxis(axis, buttonVals, povVals);
            // Latches hasInput on the first non-zero axis value; button presses do not set it in
            // this method.
            if (!hasInput && AxisValues[axisIndex] != 0f) {
                hasInput = true;
            }
        }

        /// <summary>
        /// Works the same way as UpdateAxisValues, but reads the map's button lists into
        /// ButtonValues through ReadButton.
        /// </summary>
        private void UpdateButtonValues(bool[] buttonVals, int[] povVals) {
            if (ButtonCount <= 0) return;
            switch (HardwareMap.map.platform) {
                case InputPlatform.RawInput:
                    Platform_RawInput_Base raw = (Platform_RawInput_Base)HardwareMap.map;
                    Platform_RawInput_Base.Button[] axes_raw = raw.Buttons_orig;
                    if (axes_raw == null) break;
                    for (int i = 0; i < axes_raw.Length; i++) {
                        ReadButton(axes_raw[i], i, buttonVals, povVals);
                    }
                    break;
                case InputPlatform.DirectInput:
                    Platform_DirectInput_Base di = (Platform_DirectInput_Base)HardwareMap.map;
                    Platform_DirectInput_Base.Button[] axes_di = di.Buttons_orig;
                    if (axes_di == null) break;
                    for (int i = 0; i < axes_di.Length; i++) {
                        ReadButton(axes_di[i], i, buttonVals, povVals);
                    }
                    break;
            }
        }

        #endregion
    }
}
