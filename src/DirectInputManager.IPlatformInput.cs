/*
 * Tracks attached game controllers and wraps each one as a device object that turns raw channel
 * state into plain axis and button arrays through a hardware map. HasDeviceCountChanged polls the
 * attached count and a change notifier, and DisposeRemovedJoysticks disposes devices that are
 * absent from a newer list. Each DirectInputDevice needs its descriptive fields filled before
 * Initialize2, which loads the map, sizes its arrays and runs a first Update. After that, Update
 * refreshes the arrays and FillData copies them out. CompareIdentity scores how closely two
 * devices match, and CopyStateFrom carries ids, values and raw state from one to another.
 */
using System;
using System.Collections.Generic;

internal partial class DirectInputManager : Rewired.PlatformInputManager, IPlatformInput {

    /// <summary>
    /// Returns true when the attached GameControl count differs from the stored count, and stores
    /// the new count first. For example, a stored 2 and a current 3 store 3 and return true, and
    /// the next call then falls through to the notifier check. The notifier is consulted only while
    /// changedCount is positive, because &amp;&amp; short-circuits.
    /// </summary>
    private bool HasDeviceCountChanged() {
        int count = directInput.GetDeviceCount(DeviceClassFilter.GameControl, DeviceEnumFlags.AttachedOnly);
        if (deviceCount2 != count) {
            deviceCount2 = count;
            return true;
        }
        if (changedCount > 0 && changeNotifier.HasStateChanged()) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Disposes each non-null entry of previousJoysticks that Contains does not find in
    /// currentJoysticks. A null currentJoysticks disposes every non-null previous entry, and a null
    /// previousJoysticks does nothing.
    /// </summary>
    private void DisposeRemovedJoysticks(List<DirectInputDevice> currentJoysticks, List<DirectInputDevice> previousJoysticks) {
        if (previousJoysticks == null) return;
        for (int k = 0; k < previousJoysticks.Count; k++) {
            if (previousJoysticks[k] == null) continue;
            if (currentJoysticks == null || !currentJoysticks.Contains(previousJoysticks[k])) {
                previousJoysticks[k].Dispose5();
            }
        }
    }

    private List<JoystickEntry> GetJoystickHandles() {
        return BuildJoystickList();
    }

    private partial class DirectInputDevice : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic {
        private int rewiredIdValue;
        private int inputManagerIdValue;
        public Guid hardwareGuid;
        public string cachedName;
        /// <summary>
        /// Raw channel that Update reads each frame. TryConnect and TryDisconnect act on its
        /// parentHost.
        /// </summary>
        public readonly ButtonInputChannel RawState;
        public DeviceInfo2 joystickState;
        public DeviceCategory connection;
        public string displayName;
        public string productName;
        public int joystickIndex;
        public Guid instanceGuidValue;
        /// <summary>
        /// Appended to productName to form the hash input for persistentGuidValue in Initialize2.
        /// </summary>
        public Guid hashSalt;
        public Guid persistentGuidValue;
        public int revision;
        public bool hasCustomName;
        public string customName;
        public string serialNumber;
        public int axisCount;
        public int buttonCount;
        public int sourceAxisCount;
        /// <summary>
        /// Raw button and hat counts from the device. Initialize2 derives buttonCount from them at
        /// eight buttons per hat, so 12 buttons and 2 hats give 12 + 2 * 8 = 28.
        /// </summary>
        public int ButtonCount;
        public int HatCount;
        public bool isVirtual;
        /// <summary>
        /// Allocated in Initialize2 with axisCount and buttonCount entries, so nothing may read or
        /// write them before that call.
        /// </summary>
        private float[] axisValues;
        private bool[] buttonValues;
        private Rewired.HardwareJoystickMap_InputManager hardwareJoystickMap;
        private Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> hardwareMapFactory;
        private bool isUnknownHardware;
        /// <summary>
        /// Latches to true on the first nonzero axis or pressed button. Only CopyStateFrom can set
        /// it back to false.
        /// </summary>
        private bool hasAnyInput;
        private bool isFirstUpdate;
        [Rewired.CustomObfuscation(rename = false)]
        public int rewiredId {
            get {
                return rewiredIdValue;
            }
            set {
                rewiredIdValue = value;
            }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public int inputManagerId {
            get {
                return inputManagerIdValue;
            }
            set {
                inputManagerIdValue = value;
            }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public string name {
            // A map name other than "Unknown Controller" wins. Otherwise a non-empty custom name
            // is used when hasCustomName is set, and productName is the last fallback.
            get {
                if (cachedName != "Unknown Controller") {
                    return cachedName;
                }
                if (hasCustomName && !string.IsNullOrEmpty(customName)) {
                    return customName;
                }
                return productName;
            }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public long? systemId {
            get {
                // The constructor sets -1, so the value stays null until an id is assigned.
                if (inputManagerIdValue < 0) {
                    return null;
                } else {
                    return inputManagerIdValue;
                }
            }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public int unityId {
            get {
                return 0;
            }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public Rewired.Controller.Extension extension {
            get {
                return null;
            }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public Guid instanceGuid {
            get {
                return instanceGuidValue;
            }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public Guid persistentGuid {
            get {
                return instanceGuid;
            }
        }

        /// <summary>
        /// The vibration members have empty bodies and have no effect.
        /// </summary>
        [Rewired.CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex) {
        }

        [Rewired.CustomObfuscation(rename = false)]
        public void StopVibration() {
        }

        public DirectInputDevice(ButtonInputChannel sourceJoystick, Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager) {
            // Both ids start at -1, which systemId reports as null and which CompareIdentity
            // treats as an ordinary id.
            RawState = sourceJoystick;
            hardwareMapFactory = getHardwareJoystickMap_InputManager;
            inputManagerIdValue = -1;
            rewiredIdValue = -1;
        }

        /// <summary>
        /// The caller must set productName, hashSalt, sourceAxisCount, ButtonCount and HatCount
        /// before this call. hardwareJoystickMap is read right after LoadDefaultHardwareMap, so the
        /// load must come first. The arrays and Activate must also come before Update, which writes
        /// the arrays and reads RawState.
        /// </summary>
        public void Initialize2() {
            persistentGuidValue = Rewired.Utils.MiscTools.CreateGuidHashSHA1(productName + hashSalt);
            axisCount = sourceAxisCount;
            buttonCount = ButtonCount + HatCount * 8;
            LoadDefaultHardwareMap();
            hardwareGuid = hardwareJoystickMap.hardwareMapIdentifier.guid;
            cachedName = hardwareJoystickMap.controllerName;
            isUnknownHardware = (hardwareGuid == Guid.Empty);
            axisValues = new float[axisCount];
            buttonValues = new bool[buttonCount];
            RawState.Activate();
            Update();
        }

        public void CopyStateFrom(DirectInputDevice other) {
            // Copies only the prefix that both arrays share. A 6-axis device copying from a 4-axis
            // one takes axes 0 to 3 and keeps its own values in 4 and 5. Both devices must already
            // be initialized, or the array lengths throw.
            if (other == null) return;
            inputManagerIdValue = other.inputManagerIdValue;
            rewiredIdValue = other.rewiredIdValue;
            for (int k = 0; k < Rewired.Utils.MathTools.Min(axisValues.Length, other.axisValues.Length); k++) {
                axisValues[k] = other.axisValues[k];
            }
            for (int j = 0; j < Rewired.Utils.MathTools.Min(buttonValues.Length, other.buttonValues.Length); j++) {
                buttonValues[j] = other.buttonValues[j];
            }
            hasAnyInput = other.hasAnyInput;
            RawState.ImportFrom(other.RawState);
        }

        [Rewired.CustomObfuscation(rename = false)]
        public void Update() {
            // ApplyUpdateLoop runs first so EffectiveValues and the hat values are current. Axes
            // and buttons then read the same snapshot, and ResetFrameFlags runs only after both
            // have consumed it.
            RawState.ApplyUpdateLoop();
            bool[] values = RawState.EffectiveValues;
            int[] hatValues = RawState.EventBuffer.HatValues;
            UpdateAxes(values, hatValues);
            UpdateButtons(values, hatValues);
            RawState.ResetFrameFlags();
        }

        [Rewired.CustomObfuscation(rename = false)]
        public void FillData(Rewired.ControllerDataUpdater dataUpdater) {
            // Counts must match the updater exactly, so a device copied into a differently sized
            // slot fails loudly instead of overrunning. hasReceivedInput is only ever set here,
            // never cleared.
            if (axisCount != dataUpdater.axisCount || buttonCount != dataUpdater.buttonCount) {
                throw new Exception("This controller signature does not match the data object!");
            }
            for (int i = 0; i < axisCount; i++) {
                dataUpdater.axisValues[i] = axisValues[i];
            }
            for (int j = 0; j < buttonCount; j++) {
                dataUpdater.buttonValues[j] = buttonValues[j];
            }
            if (hasAnyInput && !dataUpdater.hasReceivedInput) {
                dataUpdater.hasReceivedInput = true;
            }
        }

        public int CompareIdentity(DirectInputDevice other) {
            // Returns 2 for an equal rewired id or an equal instance guid, 1 for an equal
            // persistent guid, and 0 otherwise. The id check runs before the layout checks, so two
            // devices that both still hold -1 score 2. Any difference in axis, button or hat count
            // gives 0 before the guids are compared. other must not be null.
            if (other.rewiredIdValue == rewiredIdValue) {
                return 2;
            }
            if (sourceAxisCount != other.sourceAxisCount) {
                return 0;
            }
            if (ButtonCount != other.ButtonCount) {
                return 0;
            }
            if (HatCount != other.HatCount) {
                return 0;
            }
            if (other.instanceGuid == instanceGuid) {
                return 2;
            }
            if (other.persistentGuidValue == persistentGuidValue) {
                return 1;
            }
            return 0;
        }

        private Rewired.BridgedControllerHWInfo CreateHardwareInfo() {
            Rewired.BridgedControllerHWInfo info = new Rewired.BridgedControllerHWInfo();
            FillHardwareInfo(info);
            return info;
        }

        [Rewired.CustomObfuscation(rename = false)]
        public Rewired.BridgedController ToBridgedController() {
            Rewired.BridgedController ret = new Rewired.BridgedController();
            FillControllerInfo(ret);
            return ret;
        }

        [Rewired.CustomObfuscation(rename = false)]
        public Rewired.ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() {
            // Carries rewiredIdValue, which is -1 if no id was ever assigned.
            return new Rewired.ControllerDisconnectedEventArgs(rewiredIdValue);
        }

        public bool TryConnect() {
            // Any exception from Acquire is caught and reported as false. This includes a null
            // parentHost, since the reference is not checked here.
            try {
                RawState.parentHost.Acquire();
            } catch {
                return false;
            }
            return true;
        }

        public void TryDisconnect() {
            // Unacquire is skipped when there is no host, and any exception it throws is
            // swallowed. Disconnecting therefore never throws.
            try {
                if (RawState.parentHost != null) {
                    RawState.parentHost.Unacquire();
                }
            } catch {
            }
        }

        private void UpdateAxes(bool[] values, int[] hatValues) {
            // The map's platform chooses the cast. Platforms other than RawInput and DirectInput,
            // a null axis list, or axisCount of zero all leave axisValues unchanged. The position
            // of an axis in the map becomes its index in axisValues.
            if (axisCount <= 0) return;
            Rewired.InputPlatform platform = hardwareJoystickMap.map.platform;
            if (platform == Rewired.InputPlatform.RawInput) {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base platform_RawInput_Base = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)hardwareJoystickMap.map;
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base.Axis[] axes = platform_RawInput_Base.Axes_orig;
                if (axes == null) return;
                for (int l = 0; l < axes.Length; l++) {
                    UpdateAxis(axes[l], l, values, hatValues);
                }
            } else if (platform == Rewired.InputPlatform.DirectInput) {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base platform_DirectInput_Base = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)hardwareJoystickMap.map;
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base.Axis[] axes = platform_DirectInput_Base.Axes_orig;
                if (axes == null) return;
                for (int l = 0; l < axes.Length; l++) {
                    UpdateAxis(axes[l], l, values, hatValues);
                }
            }
        }

        private void UpdateButtons(bool[] values, int[] hatValues) {
            // Mirrors UpdateAxes for buttons. The position of a button in the map becomes its
            // index in buttonValues, which already has room for eight entries per hat.
            if (buttonCount <= 0) return;
            Rewired.InputPlatform platform = hardwareJoystickMap.map.platform;
            if (platform == Rewired.InputPlatform.RawInput) {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base platform_RawInput_Base = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)hardwareJoystickMap.map;
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base.Button[] buttons = platform_RawInput_Base.Buttons_orig;
                if (buttons == null) return;
                for (int m = 0; m < buttons.Length; m++) {
                    UpdateButton(buttons[m], m, values, hatValues);
                }
            } else if (platform == Rewired.InputPlatform.DirectInput) {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base platform_DirectInput_Base = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)hardwareJoystickMap.map;
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base.Button[] buttons = platform_DirectInput_Base.Buttons_orig;
                if (buttons == null) return;
                for (int m = 0; m < buttons.Length; m++) {
                    UpdateButton(buttons[m], m, values, hatValues);
                }
            }
        }

        private void UpdateAxis(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base axis, int index, bool[] values, int[] hatValues) {
            // A map that lists more axes than axisCount throws here. A map that lists fewer leaves
            // the trailing entries at their previous values.
            if (index >= axisCount) {
                throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
            }
            axisValues[index] = GetAxisValue(axis, values, hatValues);
            if (!hasAnyInput && axisValues[index] != 0) {
                hasAnyInput = true;
            }
        }

        private void UpdateButton(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base button, int index, bool[] values, int[] hatValues) {
            // A map that lists more buttons than buttonCount throws here. Any value from
            // IsButtonActive that is true latches hasAnyInput.
            if (index >= buttonCount) {
                throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            }
            buttonValues[index] = IsButtonActive(button, values, hatValues);
            if (!hasAnyInput && buttonValues[index]) {
                hasAnyInput = true;
            }
        }
    }
}
