/*
 * Keeps the manager's joystick list in step with attached hardware and turns each joystick's raw
 * state into axis and button values. HasDeviceChanged reports when the attached-device count or
 * the change detector says the list moved, and DisconnectMissingJoysticks disposes devices that
 * are no longer kept. Each JoystickDevice wraps a ButtonStateCache and loads a hardware map in
 * Initialize2. After that, Update translates the cached raw state through the map into its own
 * arrays, and FillData copies those arrays into a ControllerDataUpdater. The hardware counts,
 * fallbackName and hashSeed must be set before Initialize2, and Initialize2 must run before
 * Update, CopyStateFrom or FillData, because it allocates the value arrays.
 */
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;
using System;
using System.Collections.Generic;

internal partial class DirectInputManager : PlatformInputManager, IJoystickInputManager {
    private bool HasDeviceChanged() { // checks for device count change or a detected device change
        // Only attached devices are counted. A different count from the cached deviceCount2 is
        // stored at once, so the same change is reported only once.
        int deviceCount = directInput.GetDeviceCount(PhaseKind.PhaseFour, DeviceFilter.AttachedOnly);
        if(deviceCount2 != deviceCount) // device count changed
        {
            deviceCount2 = deviceCount;
            return true;
        }
        // The detector is consulted only when the count is unchanged and newCount is positive.
        if(newCount > 0 && deviceChangeDetector.HasChanged()) { // a device change was detected
            return true;
        }
        return false;
    }

    /// <summary>
    /// Every non-null entry of devs that is not in skipThese is disposed. A null skipThese disposes
    /// all of them, and a null devs does nothing.
    /// </summary>
    private void DisconnectMissingJoysticks(List<JoystickDevice> skipThese, List<JoystickDevice> devs) {
        if(devs == null) return;
        for(int i = 0; i < devs.Count; i++) {
            if(devs[i] == null) continue;
            if(skipThese != null && skipThese.Contains(devs[i])) continue; // skip these, they're still present
            devs[i].Dispose4();
        }
    }

    /// <summary>
    /// Gets device entries.
    /// </summary>
    /// <returns></returns>
    private List<DeviceEnumerator> GetJoystickSources() {
        return ScanDevices();
    }

    // Joystick interface

    private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic {
        private int rewiredIdValue;
        private int DeviceIndex;
        public Guid ControllerTypeGuid;
        public string controllerName;
        public readonly ButtonStateCache State;
        public HardwareJoystickInfo hardwareInfo;
        public HardwareCode hardwareKind;
        public string instanceName;
        public string fallbackName;
        public int hardwareIndex;
        public Guid deviceInstanceGuid;
        public Guid hashSeed;
        public Guid stableGuid; // the hash of the fallback name and the hash seed
        public int SortPriority;
        public bool IsBluetoothDevice;
        public string bluetoothDeviceName;
        public string definitionMatchTag;
        /// <summary>
        /// Set by Initialize2 from the hardware counts, with eight button slots per hat. For
        /// example, 12 buttons and 1 hat give buttonCount 20. These two counts size the value
        /// arrays and must equal the updater's counts in FillData.
        /// </summary>
        public int axisCount;
        public int buttonCount;
        public int hardwareAxisCount;
        public int ButtonCount;
        public int HatCount;
        public bool isVirtual;
        private float[] axisValues;
        private bool[] buttonValues;
        private HardwareJoystickMap_InputManager hardwareMap;
        private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareMapFactory;
        /// <summary>
        /// True when the loaded hardware map carries an empty controller type guid.
        /// </summary>
        private bool hasEmptyGuid;
        /// <summary>
        /// Latches true the first time a mapped axis is non-zero or a mapped button is pressed.
        /// CopyStateFrom carries it over and FillData reports it.
        /// </summary>
        private bool hasNewInput;
        private bool isConnected;

        #region Public Properties

        [CustomObfuscation(rename = false)]
        public int rewiredId {
            get { return rewiredIdValue; }
            set { rewiredIdValue = value; }
        }
        
        [CustomObfuscation(rename = false)]
        public int inputManagerId {
            get { return DeviceIndex; }
            set { DeviceIndex = value; }
        }

        [CustomObfuscation(rename = false)]
        public string name {
            get {
                // Uses the map's name unless it is the "Unknown Controller" placeholder. Next
                // comes the Bluetooth name, if the device is Bluetooth and has one, and last the
                // fallback name.
                if(controllerName != "Unknown Controller") return controllerName;
                if(IsBluetoothDevice && !string.IsNullOrEmpty(bluetoothDeviceName)) return bluetoothDeviceName;
                return fallbackName;
            }
        }

        [CustomObfuscation(rename = false)]
        public long? systemId {
            get { 
                // The constructor sets -1, so a device with no assigned index reports no system
                // id.
                if(DeviceIndex < 0) return null;
                return (long)DeviceIndex;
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
            get { return this.deviceInstanceGuid; }
        }
        [CustomObfuscation(rename = false)]
        public Guid persistentGuid {
            // Returns the per-instance guid, not stableGuid.
            get { return this.instanceGuid; }
        }

        #endregion

        #region Public Methods

        [CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex) {
        }

        [CustomObfuscation(rename = false)]
        public void StopVibration() {
            // do nothing
        }

        #endregion

        public JoystickDevice(ButtonStateCache sourceJoystick, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager) {
            this.State = sourceJoystick;
            this.hardwareMapFactory = getHardwareJoystickMap_InputManager;
            // -1 marks both ids as unassigned until the manager sets them.
            DeviceIndex = -1;
            rewiredIdValue = -1;
        }

        public void Initialize2() {
            // The fallback name is concatenated with the seed's string form, so the same name and
            // seed always hash to the same guid.
            stableGuid = MiscTools.CreateGuidHashSHA1(fallbackName + hashSeed);
            axisCount = hardwareAxisCount;
            buttonCount = ButtonCount + HatCount * 8; 
            LoadHardwareMap();
            // Read only after LoadHardwareMap, because the type guid and name come from the loaded
            // map.
            ControllerTypeGuid = hardwareMap.hardwareMapIdentifier.guid;
            controllerName = hardwareMap.controllerName;
            hasEmptyGuid = (ControllerTypeGuid == Guid.Empty);
            // The arrays must exist before Update runs below, because MapAxis and MapButton write
            // into them.
            axisValues = new float[axisCount];
            buttonValues = new bool[buttonCount];
            State.Enable();
            this.Update();
        }

        public void CopyStateFrom(JoystickDevice i) {
            if(i == null) return;
            this.DeviceIndex = i.DeviceIndex;
            this.rewiredIdValue = i.rewiredIdValue;
            // Only the overlapping part is copied. For example, a source with 6 axes copied into 4
            // slots fills just the first 4, so devices of different sizes do not throw here.
            for(int z = 0; z < Math.Min(axisValues.Length, i.axisValues.Length); z++) axisValues[z] = i.axisValues[z];
            for(int z = 0; z < Math.Min(buttonValues.Length, i.buttonValues.Length); z++) buttonValues[z] = i.buttonValues[z];
            hasNewInput = i.hasNewInput;
            State.CopyFrom(i.State);
        }

        [CustomObfuscation(rename = false)]
        public void Update() {
            // Advances the cache first, then the mapping reads its button states and snapshot
            // words, and the per-frame flags are cleared only after both passes.
            State.OnUpdateLoopChanged();
            bool[] states = State.ButtonStates;
            int[] words = State.Snapshot.ButtonWords;
            MapAxes(states, words);
            MapButtons(states, words);
            State.ClearFrameFlags();
        }

        [CustomObfuscation(rename = false)]
        public void FillData(ControllerDataUpdater dataUpdater) {
            // A layout mismatch throws instead of copying partial data.
            if(axisCount != dataUpdater.axisCount || buttonCount != dataUpdater.buttonCount) {
                throw new Exception("This controller signature does not match the data object!");
            }
            for(int i = 0; i < axisCount; i++) dataUpdater.axisValues[i] = axisValues[i];
            for(int i = 0; i < buttonCount; i++) dataUpdater.buttonValues[i] = buttonValues[i];
            // The updater's flag is only ever raised here, never cleared.
            if(hasNewInput && !dataUpdater.hasReceivedInput) dataUpdater.hasReceivedInput = true;
        }

        public int GetMatchLevel(JoystickDevice other) {
            // A shared rewired id scores 2 even if the layouts differ, and two devices both still
            // at -1 also score 2. Otherwise the axis, button and hat counts must all agree. An
            // identical instance guid then gives 2, and a matching stableGuid gives 1. For
            // example, two identical pads with different instance guids but the same fallback name
            // and seed score 1.
            if(other.rewiredIdValue == rewiredIdValue) return 2;
            if(hardwareAxisCount != other.hardwareAxisCount) return 0;
            if(ButtonCount != other.ButtonCount) return 0;
            if(HatCount != other.HatCount) return 0;
            if(other.instanceGuid == instanceGuid) return 2;
            if(other.stableGuid == stableGuid) return 1;
            return 0;
        }

        private BridgedControllerHWInfo CreateHardwareInfo() {
            BridgedControllerHWInfo info = new BridgedControllerHWInfo();
            FillHardwareInfo(info);
            return info;
        }

        [CustomObfuscation(rename = false)]
        public BridgedController ToBridgedController() {
            BridgedController bc = new BridgedController();
            FillBridgedControllerInfo(bc);
            return bc;
        }

        [CustomObfuscation(rename = false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() {
            return new ControllerDisconnectedEventArgs(this.rewiredIdValue);
        }
        
        public bool TryStartSource() {
            try {
                // Any exception, including one from a null Source, is reported as false.
                this.State.Source.Acquire();
                return true;
            } catch {
                return false;
            }
        }

        public void StopSource() {
            try {
                // Failures while releasing are ignored, and a missing source is skipped.
                if(State.Source != null) this.State.Source.Unacquire();
            } catch {}
        }

        /// <summary>
        /// Reads axis values through the hardware map.
        /// </summary>
        /// <param name="axisValues"></param>
        /// <param name="jObjState"></param>
        private void MapAxes(bool[] axisValues, int[] jObjState) {
            if(axisCount <= 0) return; // no axes defined on controller
            // The map is cast according to its platform tag. Platforms other than DirectInput and
            // RawInput, or a null axis list, leave the stored axis values unchanged.
            switch(hardwareMap.map.platform) {
                case InputPlatform.DirectInput: {
                    var map = (HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map;
                    if(map.Axes_orig == null) break;
                    // The position of each map entry is its destination axis index.
                    for(int i = 0; i < map.Axes_orig.Length; i++) MapAxis(map.Axes_orig[i], i, axisValues, jObjState);
                    break;
                }
                case InputPlatform.RawInput: {
                    var map = (HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;
                    if(map.Axes_orig == null) break;
                    for(int i = 0; i < map.Axes_orig.Length; i++) MapAxis(map.Axes_orig[i], i, axisValues, jObjState);
                    break;
                }
            }
        }

        /// <summary>
        /// Reads button values through the hardware map.
        /// </summary>
        /// <param name="buttonValues"></param>
        /// <param name="jObjState"></param>
        private void MapButtons(bool[] buttonValues, int[] jObjState) {
            if(buttonCount <= 0) return; // no buttons defined on controller
            // Mirrors MapAxes: unknown platforms or a null button list leave the stored button
            // values as they are.
            switch(hardwareMap.map.platform) {
                case InputPlatform.DirectInput: {
                    var map = (HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map;
                    if(map.Buttons_orig == null) break;
                    // The position of each map entry is its destination button index.
                    for(int i = 0; i < map.Buttons_orig.Length; i++) MapButton(map.Buttons_orig[i], i, buttonValues, jObjState);
                    break;
                }
                case InputPlatform.RawInput: {
                    var map = (HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;
                    if(map.Buttons_orig == null) break;
                    for(int i = 0; i < map.Buttons_orig.Length; i++) MapButton(map.Buttons_orig[i], i, buttonValues, jObjState);
                    break;
                }
            }
        }

        private void MapAxis(HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base i, int axisIndex, bool[] axisValues, int[] jObjState) {
            // The map has more axis entries than the controller reports. With fewer entries, the
            // remaining slots keep their earlier values, which start at zero.
            if(axisIndex >= this.axisCount) { // array bounds check
                throw new Exception("Number of axes in hardware map does not match number of axes found in controller!"); 
            }
            this.axisValues[axisIndex] = ReadElementAxisValue(i, axisValues, jObjState);
            // Any non-zero reading, negative ones included, counts as input.
            if(!hasNewInput && (this.axisValues[axisIndex] != 0.0f)) hasNewInput = true;
        }

        private void MapButton(HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base i, int buttonIndex, bool[] buttonValues, int[] jObjState) {
            // Too many button entries throw, just as too many axis entries do. Unmapped trailing
            // slots keep their earlier values.
            if(buttonIndex >= this.buttonCount) { // array bounds check
                throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!"); 
            }
            this.buttonValues[buttonIndex] = EvaluateButtonPressed(i, buttonValues, jObjState);
            if(!hasNewInput && this.buttonValues[buttonIndex] == true) hasNewInput = true; // we only need to do this once
        }
    }
}
