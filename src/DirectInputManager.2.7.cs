/*
 * Wraps one attached joystick so the input manager can poll it, with its axis and button values
 * read through a DirectInput or RawInput hardware map. Initialize works out the stable GUID and
 * slot counts, loads the map, sizes the value buffers, enables the state holder and runs a first
 * Update. Each Update then sends the holder's effective values and button words through the map's
 * original axis and button lists into those buffers, and FillData copies the buffers into an
 * updater whose counts must match. On the manager side, the device list counts as changed when the
 * attached-device count changes, joysticks missing from a new list are disposed, and connected
 * devices come back as groups.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Libraries.SharpDX.DirectInput;

internal partial class DirectInputManager : PlatformInputManager, IInputManagerPlatform {

    private partial class DeviceInputEvent : Rewired.Interfaces.IInputManagerJoystick, IInputManagerJoystickPublic {
        
        /// <summary>
        /// Starts at -1 until something assigns it through rewiredId; CompareIdentity and
        /// disconnect event args read this value directly.
        /// </summary>
        private int rewiredIdValue = -1;
        /// <summary>
        /// Stays -1 until assigned, and systemId reports null while it is negative.
        /// </summary>
        private int inputManagerIdValue = -1;
        public Guid controllerTypeGuid;
        public string controllerDisplayName;
        /// <summary>
        /// Set only by the constructor; Update reads from it, CopyFrom imports into it, and
        /// TryConnect and DisposeSafely act on its host.
        /// </summary>
        public readonly ControllerStateHolder InputData;
        public IDirectInputDevice mapper;
        public ButtonSlot connectionState;
        public string deviceIdentifier;
        public string fallbackName;
        public int hardwareIndex;
        public Guid instanceId;
        public Guid guidSeed;
        public Guid stableGuid;
        public int index;
        public bool isBluetooth;
        public string bluetoothName;
        public string definitionTag;
        public int axisCount;
        public int totalButtonCount;
        public int hardwareAxisCount;
        public int ButtonCount;
        public int HatCount;
        public bool isVirtual;
        /// <summary>
        /// Both buffers stay null until Initialize sizes them to axisCount and totalButtonCount.
        /// </summary>
        private float[] axisValues;
        private bool[] buttonStates;
        private HardwareJoystickMap_InputManager hardwareMap;
        private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareMap;
        private bool hasEmptyGuid;
        /// <summary>
        /// Becomes true once any axis reads nonzero or any button reads pressed; nothing in this
        /// class clears it again, apart from CopyFrom overwriting it.
        /// </summary>
        private bool hasUnmappedInput = false;
        private bool disposed;
        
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
            get {
                // Fallback order: a display name from the map unless it is the literal "Unknown
                // Controller", then a non-empty Bluetooth name for Bluetooth devices, then
                // fallbackName.
                if (controllerDisplayName != "Unknown Controller") {
                    return controllerDisplayName;
                }
                if (isBluetooth && !string.IsNullOrEmpty(bluetoothName)) {
                    return bluetoothName;
                }
                return fallbackName;
            }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public long? systemId {
            get {
                // A negative id, including the initial -1, is reported as no id at all.
                if (inputManagerIdValue < 0) {
                    return null;
                }
                return (long)inputManagerIdValue;
            }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public int unityId {
            get {
                return 0;
            }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public Controller.Extension extension {
            get {
                return null;
            }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public Guid instanceGuid {
            get {
                return instanceId;
            }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public Guid persistentGuid {
            // Returns the per-instance GUID, not stableGuid.
            get {
                return instanceGuid;
            }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex) {
        }

        [Rewired.CustomObfuscation(rename = false)]
        public void StopVibration() {
        }

        /// <summary>
        /// Only the state holder and the map factory are set here; counts, names, guidSeed and the
        /// Bluetooth fields must be filled in before Initialize.
        /// </summary>
        public DeviceInputEvent(ControllerStateHolder sourceJoystick, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager) {
            InputData = sourceJoystick;
            getHardwareMap = getHardwareJoystickMap_InputManager;
        }

        public void Initialize() {
            // Hashes fallbackName joined with guidSeed's string form, so two devices with the same
            // name and seed get the same stableGuid, which CompareIdentity treats as a level-1
            // match.
            stableGuid = MiscTools.CreateGuidHashSHA1(fallbackName + guidSeed);
            axisCount = hardwareAxisCount;
            // Each hat takes eight button slots: 12 buttons and 1 hat give 12 + 8 = 20 slots.
            totalButtonCount = ButtonCount + HatCount * 8;
            // Must run before the next lines, which read the loaded hardwareMap.
            LoadHardwareMap();
            controllerTypeGuid = hardwareMap.hardwareMapIdentifier.guid;
            controllerDisplayName = hardwareMap.controllerName;
            hasEmptyGuid = (controllerTypeGuid == Guid.Empty);
            axisValues = new float[axisCount];
            buttonStates = new bool[totalButtonCount];
            // The holder is enabled before the first Update so the new buffers hold current values
            // as soon as Initialize returns.
            InputData.Enable();
            Update();
        }

        /// <summary>
        /// Ignores a null source; otherwise both objects must already be initialized, because the
        /// loops read both buffer arrays.
        /// </summary>
        public void CopyFrom(DeviceInputEvent i) {
            if (i == null) {
                return;
            }
            inputManagerIdValue = i.inputManagerIdValue;
            rewiredIdValue = i.rewiredIdValue;
            // Copies only the overlapping prefix, so with 20 slots here and 16 in the source,
            // slots 0 to 15 are copied and 16 to 19 keep their values.
            for (int j = 0; j < MathTools.Min(buttonStates.Length, i.buttonStates.Length); j++) {
                buttonStates[j] = i.buttonStates[j];
            }
            for (int j = 0; j < MathTools.Min(axisValues.Length, i.axisValues.Length); j++) {
                axisValues[j] = i.axisValues[j];
            }
            hasUnmappedInput = i.hasUnmappedInput;
            InputData.Import(i.InputData);
        }
        
        [Rewired.CustomObfuscation(rename = false)]
        public void Update() {
            // The loop step on the holder comes before the values are read, and frame flags are
            // reset only after both axis and button passes have run.
            InputData.SetUpdateLoop2();
            bool[] i = InputData.EffectiveValues;
            int[] j = InputData.ValueBuffer.ButtonWords;
            ApplyAxisValues(i, j);
            ApplyButtonValues(i, j);
            InputData.ResetFrameFlags();
        }
        
        [Rewired.CustomObfuscation(rename = false)]
        public void FillData(ControllerDataUpdater dataUpdater) {
            // Either count mismatch throws; for example, an updater sized for 20 buttons rejects a
            // device with 1 hat and 8 buttons, which has 16 slots.
            if (axisCount != dataUpdater.axisCount) {
                throw new Exception("This controller signature does not match the data object!");
            }
            if (totalButtonCount != dataUpdater.buttonCount) {
                throw new Exception("This controller signature does not match the data object!");
            }
            for (int i = 0; i < axisCount; i++) {
                dataUpdater.axisValues[i] = axisValues[i];
            }
            for (int j = 0; j < totalButtonCount; j++) {
                dataUpdater.buttonValues[j] = buttonStates[j];
            }
            // This only ever raises the updater's flag and never lowers it.
            if (!dataUpdater.hasReceivedInput && hasUnmappedInput) {
                dataUpdater.hasReceivedInput = true;
            }
        }
        
        /// <summary>
        /// Returns 2 for a sure match, 1 for a likely match and 0 for none. An equal rewired id
        /// wins before any counts are compared; otherwise the axis, button and hat counts must all
        /// agree before the GUIDs are checked.
        /// </summary>
        public int CompareIdentity(DeviceInputEvent i) {
            if (i.rewiredIdValue == rewiredIdValue) {
                return 2;
            }
            if (hardwareAxisCount != i.hardwareAxisCount) {
                return 0;
            }
            if (ButtonCount != i.ButtonCount) {
                return 0;
            }
            if (HatCount != i.HatCount) {
                return 0;
            }
            if (i.instanceGuid == instanceGuid) {
                return 2;
            }
            // Equal counts plus an equal name-and-seed hash count only as a likely match.
            if (i.stableGuid == stableGuid) {
                return 1;
            }
            return 0;
        }

        private BridgedControllerHWInfo CreateHardwareInfo() {
            var result = new BridgedControllerHWInfo();
            FillBridgedInfo(result);
            return result;
        }

        [Rewired.CustomObfuscation(rename = false)]
        public BridgedController ToBridgedController() {
            var result = new BridgedController();
            FillBridgedInfo(result);
            return result;
        }

        [Rewired.CustomObfuscation(rename = false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() {
            return new ControllerDisconnectedEventArgs(rewiredIdValue);
        }

        /// <summary>
        /// Any exception from acquiring the device becomes a false result instead of propagating.
        /// </summary>
        public bool TryConnect() {
            try {
                InputData.host.Acquire();
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Skips a null host and swallows any exception raised during disposal.
        /// </summary>
        public void DisposeSafely() {
            try {
                if (InputData.host != null) {
                    InputData.host.DisposeSafely();
                }
            } catch {
            }
        }
        
        /// <summary>
        /// Picks the axis list by the map's platform. A RawInput or DirectInput map is cast to its
        /// own type, any other platform leaves axisValues untouched, and so does a null list. Map
        /// entry n always writes axisValues[n].
        /// </summary>
        private void ApplyAxisValues(bool[] i, int[] j) {
            if (axisCount <= 0) {
                return;
            }
            HardwareJoystickMap.Platform_RawInput_Base m;
            int n;
            if (hardwareMap.map.platform == InputPlatform.Win_RawInput) {
                m = (HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;
                HardwareJoystickMap.Platform_RawInput_Base.Axis[] o = m.Axes_orig;
                if (o != null) {
                    n = 0;
                    while (n < o.Length) {
                        ReadAxis(o[n], n, i, j);
                        n++;
                    }
                }
                return;
            }
            // Only maps for the two Windows platforms handled here are read; any other platform
            // returns without changing values.
            if (hardwareMap.map.platform != InputPlatform.Win_DirectInput) {
                return;
            }
            HardwareJoystickMap.Platform_DirectInput_Base p = (HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map;
            HardwareJoystickMap.Platform_DirectInput_Base.Axis[] axes_orig = p.Axes_orig;
            if (axes_orig == null) {
                return;
            }
            for (int q = 0; q < axes_orig.Length; q++) {
                ReadAxis(axes_orig[q], q, i, j);
            }
        }
        
        /// <summary>
        /// Same platform dispatch as ApplyAxisValues, applied to the map's original button list and
        /// buttonStates.
        /// </summary>
        private void ApplyButtonValues(bool[] i, int[] j) {
            HardwareJoystickMap.Platform_RawInput_Base l;
            int m;
            if (totalButtonCount <= 0) {
                return;
            }
            if (hardwareMap.map.platform == InputPlatform.Win_RawInput) {
                l = (HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;
                HardwareJoystickMap.Platform_RawInput_Base.Button[] n = l.Buttons_orig;
                if (n != null) {
                    m = 0;
                    while (m < n.Length) {
                        ReadButton(n[m], m, i, j);
                        m++;
                    }
                }
                return;
            }
            if (hardwareMap.map.platform != InputPlatform.Win_DirectInput) {
                return;
            }
            HardwareJoystickMap.Platform_DirectInput_Base o = (HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map;
            HardwareJoystickMap.Platform_DirectInput_Base.Button[] buttons_orig = o.Buttons_orig;
            if (buttons_orig == null) {
                return;
            }
            for (int p = 0; p < buttons_orig.Length; p++) {
                ReadButton(buttons_orig[p], p, i, j);
            }
        }
        
        /// <summary>
        /// A map listing more axes than axisCount throws on the first extra entry. A map listing
        /// fewer leaves the trailing slots at their last value, which is zero from allocation.
        /// </summary>
        private void ReadAxis(HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base i, int j, bool[] k, int[] l) {
            if (j >= axisCount) {
                throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
            } else {
                axisValues[j] = GetAxisValue(i, k, l);
                // Raises the flag the first time any axis reads a nonzero value.
                if (!(hasUnmappedInput || axisValues[j] == 0f)) {
                    hasUnmappedInput = true;
                }
            }
        }

        private void ReadButton(HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base i, int j, bool[] k, int[] l) {
            if (j >= totalButtonCount) {
                throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            } else {
                buttonStates[j] = GetButtonValue(i, k, l);
                // Raises the flag the first time any button reads pressed.
                if (!(hasUnmappedInput || !buttonStates[j])) {
                    hasUnmappedInput = true;
                }
            }
        }
    }
    
    /// <summary>
    /// Counts attached devices and stores the new count when it differs. With the same count, it
    /// reports a change only if at least one joystick is connected and jiqteavIlnsLlqELUtEhDJtonKb
    /// has a new value.
    /// </summary>
    private bool IsDeviceListChanged() {
        int i = directInput.GetDeviceCount(RunState.Stopped, DeviceEnumFlags.AttachedOnly);
        if (deviceCount != i) {
            deviceCount = i;
            return true;
        }
        if (connectedCount > 0 && jiqteavIlnsLlqELUtEhDJtonKb.HasNewValue()) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// j is the previous list and i the current one. Each non-null entry of j that i does not
    /// contain is disposed, and a null i disposes every entry of j.
    /// </summary>
    private void DisposeRemovedJoysticks(List<DeviceInputEvent> i, List<DeviceInputEvent> j) {
        if (j == null) {
            return;
        }
        for (int k = 0; k < j.Count; k++) {
            if (j[k] != null) {
                if (i == null || !i.Contains(j[k])) {
                    j[k].Dispose4();
                }
            }
        }
    }

    /// <summary>
    /// Passes straight through to EnumerateDeviceGroups.
    /// </summary>
    private List<DeviceGroup> GetConnectedJoysticks() {
        return EnumerateDeviceGroups();
    }
}
