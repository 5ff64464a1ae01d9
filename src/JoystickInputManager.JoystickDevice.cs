/*
 * Keeps one record per joystick read through a ButtonInputReader and turns its raw button and POV
 * readings into the axis and button arrays that a hardware joystick map describes. Initialize
 * sizes those arrays from the hardware counts, loads the map, turns on recording and runs a first
 * Update. Each Update advances the reader, writes every mapped axis and then every mapped button,
 * and then clears the reader's frame flags. FillData copies the arrays into a
 * ControllerDataUpdater whose counts must match. CompareWith and CopyStateFrom let a freshly built
 * device list be matched to the previous one so ids and values carry over, and
 * DisposeRemovedJoysticks disposes the old entries that are gone.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Interfaces;
using Rewired.Libraries.SharpDX.DirectInput;
using static Rewired.Data.Mapping.HardwareJoystickMap;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IJoystickInputSource {

    /// <summary>
    /// Disposes each non-null entry of the previous list that the current list does not contain. A
    /// null previous list does nothing, and a null current list means every non-null previous entry
    /// is disposed.
    /// </summary>
    private void DisposeRemovedJoysticks(List<JoystickDevice> currentJoysticks, List<JoystickDevice> previousJoysticks) {
        if(previousJoysticks == null) return;
        for(int i = 0; i < previousJoysticks.Count; i++) {
            if(previousJoysticks[i] == null) continue;
            if(currentJoysticks != null && currentJoysticks.Contains(previousJoysticks[i])) continue;
            previousJoysticks[i].Dispose();
        }
    }

    private List<ControllerBatch> GetJoystickDescriptors() {
        return BuildJoystickList();
    }

    private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic {
        /// <summary>
        /// Starts at -1 from the constructor, meaning no id has been assigned yet.
        /// </summary>
        private int rewiredIdStorage;
        /// <summary>
        /// Also starts at -1, and systemId reports null while this stays negative.
        /// </summary>
        private int inputManagerIdStorage;
        public Guid ControllerTypeGuid;
        public string controllerName;
        public readonly ButtonInputReader Reader;
        public DeviceInstanceInfo deviceInstance;
        public DeviceKind Kind;
        public string InstanceName;
        public string ProductName;
        public int ProductId;
        public Guid instanceGuidValue;
        public Guid HardwareGuid;
        public Guid hashGuid;
        public int Priority;
        public bool IsBluetooth;
        public string BluetoothDeviceName;
        public string DefinitionMatchTag;
        public int AxisCount;
        public int ButtonCount;
        public int HardwareAxisCount;
        public int HardwareButtonCount;
        public int HardwareHatCount;
        public bool IsXInputDevice;
        private float[] axisValues;
        private bool[] buttonValues;
        private HardwareJoystickMap_InputManager hardwareMap;
        private System.Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareMapFactory;
        /// <summary>
        /// Set in Initialize to true when the loaded map's identifier guid is Guid.Empty.
        /// </summary>
        private bool hasEmptyHardwareGuid;
        /// <summary>
        /// Set on the first non-zero axis or pressed button and never cleared in this code.
        /// CopyStateFrom carries it over, and FillData passes it on.
        /// </summary>
        private bool hasReceivedInput;
        private bool disposed;

        [CustomObfuscation(rename = false)]
        public int rewiredId {
            get { return rewiredIdStorage; }
            set { rewiredIdStorage = value; }
        }

        [CustomObfuscation(rename = false)]
        public int inputManagerId {
            get { return inputManagerIdStorage; }
            set { inputManagerIdStorage = value; }
        }

        [CustomObfuscation(rename = false)]
        public string name {
            get {
                // The map's name wins unless it is the "Unknown Controller" placeholder. After
                // that, a non-empty Bluetooth name is used for Bluetooth devices, and otherwise
                // the product name.
                if(controllerName != "Unknown Controller") return controllerName;
                if(IsBluetooth && !String.IsNullOrEmpty(BluetoothDeviceName)) return BluetoothDeviceName;
                return ProductName;
            }
        }

        [CustomObfuscation(rename = false)]
        public long? systemId {
            get {
                // A negative id such as the initial -1 means unassigned, so no system id is
                // reported.
                if(inputManagerIdStorage < 0) return null;
                return (long)inputManagerIdStorage;
            }
        }

        [CustomObfuscation(rename = false)]
        public int unityId { get { return 0; } }

        [CustomObfuscation(rename = false)]
        public Rewired.Controller.Extension extension { get { return null; } }

        [CustomObfuscation(rename = false)]
        public Guid instanceGuid { get { return instanceGuidValue; } }

        /// <summary>
        /// Identical to instanceGuid, so the persistent id is only as stable as the instance guid.
        /// </summary>
        [CustomObfuscation(rename = false)]
        public Guid persistentGuid { get { return instanceGuid; } }

        /// <summary>
        /// Vibration is accepted but has no effect on this device type.
        /// </summary>
        [CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex) { }

        [CustomObfuscation(rename = false)]
        public void StopVibration() { }

        public JoystickDevice(ButtonInputReader sourceJoystick, System.Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager) {
            this.Reader = sourceJoystick;
            this.hardwareMapFactory = getHardwareJoystickMap_InputManager;
            // Both ids start unassigned, and CopyStateFrom or the id setters give them real values
            // later.
            inputManagerIdStorage = -1;
            rewiredIdStorage = -1;
        }

        public void Initialize() {
            // Hashes the product name joined with the hardware guid's text. Two units of the same
            // model with the same name and guid therefore get the same hash, which CompareWith
            // treats as a weaker match.
            this.hashGuid = Rewired.Utils.MiscTools.CreateGuidHashSHA1(ProductName + HardwareGuid);
            this.AxisCount = this.HardwareAxisCount;
            // Each hat takes eight button slots after the plain buttons. For example, 10 buttons
            // and 1 hat give 10 + 8 = 18 buttons.
            this.ButtonCount = this.HardwareButtonCount + this.HardwareHatCount * 8;
            // Must run before the map fields below are read, because hardwareMap is dereferenced
            // straight after.
            LoadHardwareMap();
            this.ControllerTypeGuid = this.hardwareMap.hardwareMapIdentifier.guid;
            this.controllerName = this.hardwareMap.controllerName;
            this.hasEmptyHardwareGuid = (this.ControllerTypeGuid == System.Guid.Empty);
            // Array sizes come from the hardware counts, so ReadAxis and ReadButton throw if the
            // map lists more entries than these.
            this.axisValues = new float[this.AxisCount];
            this.buttonValues = new bool[this.ButtonCount];
            this.Reader.EnableRecording();
            // The first Update fills the arrays so values exist before any external poll.
            Update();
        }

        /// <summary>
        /// Carries ids, values and the received-input flag from an earlier entry for the same
        /// device. Only the shared prefix of each array is copied when sizes differ. Initialize
        /// must have run on both, or the arrays are null.
        /// </summary>
        public void CopyStateFrom(JoystickDevice srcJoy) {
            if(srcJoy == null) return;
            this.inputManagerIdStorage = srcJoy.inputManagerIdStorage;
            this.rewiredIdStorage = srcJoy.rewiredIdStorage;
            // Copies only the overlap. With 18 new slots and 12 old ones, slots 0–11 are copied
            // and 12–17 stay false.
            for(int i = 0; i < System.Math.Min(buttonValues.Length, srcJoy.buttonValues.Length); i++) {
                this.buttonValues[i] = srcJoy.buttonValues[i];
            }

            for(int i = 0; i < System.Math.Min(axisValues.Length, srcJoy.axisValues.Length); i++) {
                this.axisValues[i] = srcJoy.axisValues[i];
            }

            this.hasReceivedInput = srcJoy.hasReceivedInput;
            // The reader's recorded state moves with the values, so the new entry continues where
            // the old one stopped.
            this.Reader.CopyFrom(srcJoy.Reader);
        }

        [CustomObfuscation(rename = false)]
        public void Update() {
            // Advances the reader before its current buttons and POV values are read, so both
            // passes below see the same snapshot.
            this.Reader.ApplyUpdateLoop();
            bool[] _btnVals = this.Reader.CurrentButtons;
            int[] _povVals = this.Reader.CurrentState.PovValues;

            // Translate source data to Rewired axes and buttons using the hardware controller map
            UpdateAxes(_btnVals, _povVals);
            // Buttons are written after axes, and both passes use the same arrays.
            UpdateButtons(_btnVals, _povVals);

            // Frame flags are cleared only after both passes, so each pass sees this frame's
            // flags.
            this.Reader.ClearFrameFlags();
        }

        [CustomObfuscation(rename = false)]
        public void FillData(ControllerDataUpdater dataUpdater) {
            // The updater must have been built for the same counts, otherwise the copy would
            // overrun or leave stale slots.
            if(this.AxisCount != dataUpdater.axisCount || this.ButtonCount != dataUpdater.buttonCount) throw new System.Exception("This controller signature does not match the data object!");
            for(int i = 0; i < this.AxisCount; i++) dataUpdater.axisValues[i] = this.axisValues[i];
            for(int i = 0; i < this.ButtonCount; i++) dataUpdater.buttonValues[i] = this.buttonValues[i];

            // Will be used to determine if controller data has been polled ever
            if(this.hasReceivedInput && !dataUpdater.hasReceivedInput) dataUpdater.hasReceivedInput = true;
        }

        /// <summary>
        /// Returns 2 for a definite match, 1 for a likely match by hash, and 0 for no match. An
        /// equal rewired id returns 2 before any hardware counts are checked.
        /// </summary>
        public int CompareWith(JoystickDevice joystick) {

            if(joystick.rewiredIdStorage == this.rewiredIdStorage) return 2;

            // Axis, button and hat counts must all agree before either guid comparison can count
            // as a match.
            if(this.HardwareAxisCount != joystick.HardwareAxisCount) return 0;
            if(this.HardwareButtonCount != joystick.HardwareButtonCount) return 0;
            if(this.HardwareHatCount != joystick.HardwareHatCount) return 0;

            // The same instance guid with the same layout is treated as the same physical device.
            if(joystick.instanceGuid == this.instanceGuid) return 2;

            // A matching product-and-hardware hash only identifies the same kind of device, so it
            // scores lower.
            if(joystick.hashGuid == this.hashGuid) return 1;

            return 0;
        }

        private BridgedControllerHWInfo CreateHardwareInfo() {
            var info = new BridgedControllerHWInfo();
            FillHardwareInfo(info);
            return info;
        }

        [CustomObfuscation(rename = false)]
        public BridgedController ToBridgedController() {

            var controller = new BridgedController();
            FillControllerInfo(controller);
            return controller;
        }

        [CustomObfuscation(rename = false)]
        public Rewired.ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() {
            // The event carries only the rewired id, so the id must be assigned for listeners to
            // know which controller left.
            return new Rewired.ControllerDisconnectedEventArgs(rewiredIdStorage);
        }

        /// <summary>
        /// Reports any exception from ForceForeground as false instead of letting it propagate.
        /// </summary>
        public bool TryForceForeground() {
            try {
                this.Reader.Source.ForceForeground();
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Errors while unacquiring are ignored so a device that has already gone away doesn't stop
        /// the teardown.
        /// </summary>
        public void UnacquireSource() {
            try {
                if(this.Reader.Source != null) this.Reader.Source.TryUnacquireDevice();
            } catch { }
        }

        private void UpdateAxes(bool[] buttonStates, int[] povValues) {
            // Axes are mapped only for RawInput and DirectInput maps. A map for any other platform
            // leaves the axis values unchanged.
            if(this.AxisCount <= 0) return;
            InputPlatform platform = this.hardwareMap.map.platform;
            if(platform == InputPlatform.RawInput) {
                // The platform check above makes this cast match the map's actual type.
                Platform_RawInput_Base rawInputMap = (Platform_RawInput_Base)this.hardwareMap.map;
                Platform_RawInput_Base.Axis[] axes = rawInputMap.Axes_orig;
                if(axes == null) return;
                // The map's entry index is the destination slot, so entry i writes axisValues[i].
                for(int i = 0; i < axes.Length; i++) ReadAxis(axes[i], i, buttonStates, povValues);
            } else if(platform == InputPlatform.DirectInput) {
                Platform_DirectInput_Base directInputMap = (Platform_DirectInput_Base)this.hardwareMap.map;
                Platform_DirectInput_Base.Axis[] axes = directInputMap.Axes_orig;
                if(axes == null) return;
                // Same walk as the RawInput branch, using the DirectInput entry type.
                for(int i = 0; i < axes.Length; i++) ReadAxis(axes[i], i, buttonStates, povValues);
            }
        }

        private void UpdateButtons(bool[] buttonStates, int[] povValues) {
            // Mirrors UpdateAxes: the map's platform picks the button list, and each entry's index
            // is its slot.
            if(this.ButtonCount <= 0) return;
            InputPlatform platform = this.hardwareMap.map.platform;
            if(platform == InputPlatform.RawInput) {
                Platform_RawInput_Base rawInputMap = (Platform_RawInput_Base)this.hardwareMap.map;
                Platform_RawInput_Base.Button[] buttons = rawInputMap.Buttons_orig;
                if(buttons == null) return;
                for(int i = 0; i < buttons.Length; i++) ReadButton(buttons[i], i, buttonStates, povValues);
            } else if(platform == InputPlatform.DirectInput) {
                Platform_DirectInput_Base directInputMap = (Platform_DirectInput_Base)this.hardwareMap.map;
                Platform_DirectInput_Base.Button[] buttons = directInputMap.Buttons_orig;
                if(buttons == null) return;
                for(int i = 0; i < buttons.Length; i++) ReadButton(buttons[i], i, buttonStates, povValues);
            }
        }

        private void ReadAxis(Platform_RawOrDirectInput.Axis_Base axis, int index, bool[] buttonStates, int[] povValues) {
            // A map with more axes than the device reports throws here, and the rest of that
            // Update is abandoned.
            if(index >= this.AxisCount) throw new System.Exception("Number of axes in hardware map does not match number of axes found in controller!");
            this.axisValues[index] = ReadAxisValue(axis, buttonStates, povValues);
            // Only a non-zero reading counts as input, so a centred axis does not set the flag.
            if(!this.hasReceivedInput && this.axisValues[index] != 0f) this.hasReceivedInput = true;
        }

        private void ReadButton(Platform_RawOrDirectInput.Button_Base button, int index, bool[] buttonStates, int[] povValues) {
            // Extra map entries beyond ButtonCount, which already includes the hat slots, throw in
            // the same way as for axes.
            if(index >= this.ButtonCount) throw new System.Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            this.buttonValues[index] = EvaluateButton(button, buttonStates, povValues);
            if(!this.hasReceivedInput && this.buttonValues[index]) this.hasReceivedInput = true;
        }
    }
}
