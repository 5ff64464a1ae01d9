/*
 * Tracks attached DirectInput game controllers and wraps each one in a controller object that
 * turns raw device input into mapped axis and button state. The manager side checks whether the
 * device list changed and disposes controllers that are gone after a rescan. A controller starts
 * with its descriptor fields filled and both ids at -1, then Initialize2 derives its counts, loads
 * the hardware map, sizes its state arrays and takes a first reading. After that, each Update
 * refreshes the input queue and fills the state arrays through the map, and FillData copies them
 * out. GetMatchLevel and CopyFrom let a newly scanned controller take over the ids and state of an
 * earlier one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Libraries.SharpDX.DirectInput;

internal partial class JoystickInputManager : PlatformInputManager, IJoystickInputSource {

    /// <summary>
    /// Returns true when the number of attached game controls differs from the cached count, and
    /// stores the new count so the same count does not report again; for example, cached 2 and now
    /// 3 stores 3 and returns true.
    /// </summary>
    private bool HasDeviceChanged() {
        int count = directInput.GetDeviceCount(DeviceClass.GameControl, DeviceFlags.AttachedOnly);
        if(deviceCount2 != count) {
            deviceCount2 = count;
            return true;
        }
        // With an unchanged count, the change monitor is asked only once nextJoystickId is
        // positive.
        if(nextJoystickId > 0 && changeMonitor.HasChanged()) return true;
        return false;
    }

    /// <summary>
    /// Disposes each non-null earlier controller that Contains does not find in the current list; a
    /// null current list disposes every earlier one, and a null earlier list does nothing.
    /// </summary>
    private void ResetMissingJoysticks(List<JoystickController> currentJoysticks, List<JoystickController> previousJoysticks) {
        if(previousJoysticks == null) return;

        for(int i = 0; i < previousJoysticks.Count; i++) {
            if(previousJoysticks[i] == null) continue;
            if(currentJoysticks != null && currentJoysticks.Contains(previousJoysticks[i])) continue; // still connected
            previousJoysticks[i].Dispose4();
        }
    }

    /// <summary>
    /// Because of the Conditional attribute, calls and their argument evaluation are removed unless
    /// the DEBUGTHIS symbol is defined.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUGTHIS")]
    private void LogDebug(string message) {
        Logger.Log(message);
    }

    private List<DeviceInfo> GetJoysticks() {
        return ScanDevices();
    }

    private partial class JoystickController : IInputManagerJoystick, IInputManagerJoystickPublic {

        /// <summary>
        /// Both ids start at -1 in the constructor, meaning unassigned, and systemId reports null
        /// while the manager id is negative.
        /// </summary>
        private int rewiredIdValue;
        private int inputManagerIdValue;
        public Guid ControllerTypeGuid;
        public string controllerName;
        public readonly DisposableInputQueue InputBuffer;
        public DeviceDescriptor hardwareDescriptor;
        public DeviceBusType DeviceKind;
        public string InstanceName;
        public string ProductName;
        public int ProductId;
        public Guid instanceGuidValue;
        public Guid HardwareGuid;
        public Guid hashedGuid;
        public int revision;
        public bool IsBluetoothDevice;
        public string BluetoothDeviceName;
        public string DefinitionMatchTag;
        /// <summary>
        /// AxisCount and ButtonCount are derived in Initialize2 from the hardware counts below;
        /// they size the state arrays and must equal the updater's counts in FillData.
        /// </summary>
        public int AxisCount;
        public int ButtonCount;
        public int HardwareAxisCount;
        public int ButtonCount2;
        public int HardwareHatCount;
        public bool IsXInputDevice;

        /// <summary>
        /// Null until Initialize2 allocates them, so Update, FillData and CopyFrom need an
        /// initialized controller.
        /// </summary>
        private float[] axisValues;
        private bool[] buttonStates;
        private HardwareJoystickMap_InputManager hardwareMap;
        private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareMapFactory;

        private bool hasEmptyGuid;
        private bool hasInput;
        private bool isDisposed;

        [CustomObfuscation(rename = false)]
        public int rewiredId {
            get { return rewiredIdValue; }
            set { rewiredIdValue = value; }
        }

        [CustomObfuscation(rename = false)]
        public int inputManagerId {
            get { return inputManagerIdValue; }
            set { inputManagerIdValue = value; }
        }

        [CustomObfuscation(rename = false)]
        public string name {
            get {
                // The name comes from the hardware map first, then the Bluetooth name when one is
                // set, then the product name.
                if(controllerName != "Unknown Controller") return controllerName; // use the default name if it is not "Unknown Controller"
                if(IsBluetoothDevice && !String.IsNullOrEmpty(BluetoothDeviceName)) return BluetoothDeviceName; // use the Bluetooth device name if available
                return ProductName;
            }
        }

        [CustomObfuscation(rename = false)]
        public long? systemId {
            get {
                return inputManagerIdValue < 0 ? (long?)null : (long)inputManagerIdValue;
            }
        }

        [CustomObfuscation(rename = false)]
        public int unityId { get { return 0; } } // not used on this platform

        [CustomObfuscation(rename = false)]
        public Controller.Extension extension { get { return null; } } // not used on this platform

        [CustomObfuscation(rename = false)]
        public Guid instanceGuid { get { return instanceGuidValue; } }

        /// <summary>
        /// The persistent guid is the same value as the instance guid.
        /// </summary>
        [CustomObfuscation(rename = false)]
        public Guid persistentGuid { get { return instanceGuid; } }

        /// <summary>
        /// Vibration calls are accepted and ignored.
        /// </summary>
        [CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex) { }

        [CustomObfuscation(rename = false)]
        public void StopVibration() { }

        /// <summary>
        /// Only stores the queue and map factory and marks both ids unassigned; Initialize2 must
        /// run before the object is read.
        /// </summary>
        public JoystickController(DisposableInputQueue sourceJoystick, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager) {
            this.InputBuffer = sourceJoystick;
            this.hardwareMapFactory = getHardwareJoystickMap_InputManager;
            this.inputManagerIdValue = -1;
            this.rewiredIdValue = -1;
        }

        /// <summary>
        /// Must be called after assigning the source before using or reading info from this object.
        /// </summary>
        public void Initialize2() {

            // create the hashed guid from the product name and hardware guid
            hashedGuid = MiscTools.CreateGuidHashSHA1(ProductName + HardwareGuid);

            // each hat is exposed as 8 buttons
            AxisCount = HardwareAxisCount;
            // Each hat adds 8 buttons, so a device with 12 buttons and 1 hat gets 12 + 8 = 20
            // button slots.
            ButtonCount = ButtonCount2 + HardwareHatCount * 8;

            // fetch the hardware map
            LoadDefaultHardwareMap();

            // Reads the map that LoadDefaultHardwareMap set; hasEmptyGuid records whether that map
            // carries no controller type guid.
            ControllerTypeGuid = hardwareMap.hardwareMapIdentifier.guid;
            controllerName = hardwareMap.controllerName;
            hasEmptyGuid = ControllerTypeGuid == Guid.Empty;

            axisValues = new float[AxisCount];
            buttonStates = new bool[ButtonCount];

            // Thread updates are enabled before the first Update so the queue has live data to
            // refresh.
            InputBuffer.EnableThreadUpdates();

            Update(); // update controller state
        }

        /// <summary>
        /// Copies the ids, the hasInput flag and the overlapping prefix of each state array; with
        /// 20 buttons here and 16 in the source, only the first 16 are copied and the rest keep
        /// their values.
        /// </summary>
        public void CopyFrom(JoystickController inputObj) {
            if(inputObj == null) return;

            this.inputManagerIdValue = inputObj.inputManagerIdValue;
            this.rewiredIdValue = inputObj.rewiredIdValue;

            for(int i = 0; i < MathTools.Min(this.buttonStates.Length, inputObj.buttonStates.Length); i++) this.buttonStates[i] = inputObj.buttonStates[i];
            for(int i = 0; i < MathTools.Min(this.axisValues.Length, inputObj.axisValues.Length); i++) this.axisValues[i] = inputObj.axisValues[i];

            this.hasInput = inputObj.hasInput;

            this.InputBuffer.CopyFrom(inputObj.InputBuffer);
        }

        [CustomObfuscation(rename = false)]
        public void Update() {
            // update the input buffer first
            this.InputBuffer.RefreshUpdateLoop();
            // The snapshots are taken after the refresh, and ClearFrameFlags runs only after axes
            // and buttons have both been read from them.
            bool[] buttonsSnapshot = this.InputBuffer.CurrentButtonValues;
            int[] povsSnapshot = this.InputBuffer.RowStore.Hats;

            ReadAxes(buttonsSnapshot, povsSnapshot);
            ReadButtons(buttonsSnapshot, povsSnapshot);

            this.InputBuffer.ClearFrameFlags();
        }

        [CustomObfuscation(rename = false)]
        public void FillData(ControllerDataUpdater dataUpdater) {
            int i;

            // check that the data object is correct
            if(this.AxisCount != dataUpdater.axisCount) throw new Exception("This controller signature does not match the data object!");
            if(this.ButtonCount != dataUpdater.buttonCount) throw new Exception("This controller signature does not match the data object!");

            // copy values to the axes
            for(i = 0; i < this.AxisCount; i++) dataUpdater.axisValues[i] = axisValues[i];

            // copy values to the buttons
            for(i = 0; i < this.ButtonCount; i++) dataUpdater.buttonValues[i] = buttonStates[i];

            // The updater's received-input flag is only ever set to true here, never cleared.
            if(hasInput) {
                if(!dataUpdater.hasReceivedInput) dataUpdater.hasReceivedInput = true;
            }
        }

        /// <summary>
        /// Scores 2 for an equal Rewired id before any shape check; otherwise differing axis,
        /// button or hat counts give 0, an equal instance guid gives 2, and an equal hash of
        /// product name and hardware guid gives 1.
        /// </summary>
        public int GetMatchLevel(JoystickController src) {
            if(src.rewiredIdValue == rewiredIdValue) return 2;
            if(HardwareAxisCount != src.HardwareAxisCount) return 0;
            if(ButtonCount2 != src.ButtonCount2) return 0;
            if(HardwareHatCount != src.HardwareHatCount) return 0;
            if(src.instanceGuid == this.instanceGuid) return 2;
            if(src.hashedGuid == hashedGuid) return 1;
            return 0;
        }

        private BridgedControllerHWInfo CreateHardwareInfo() {
            BridgedControllerHWInfo ifaceHwInfo = new BridgedControllerHWInfo();
            FillHardwareInfo(ifaceHwInfo);
            return ifaceHwInfo;
        }

        [CustomObfuscation(rename = false)]
        public BridgedController ToBridgedController() {
            BridgedController ifaceControllerInfo = new BridgedController();
            FillControllerInfo(ifaceControllerInfo);
            return ifaceControllerInfo;
        }

        [CustomObfuscation(rename = false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() {
            return new ControllerDisconnectedEventArgs(rewiredIdValue);
        }

        /// <summary>
        /// Reports a live device by polling the owner; any exception, including from a null owner,
        /// gives false.
        /// </summary>
        public bool CheckConnection() {
            bool ok = false;
            try {
                InputBuffer.Owner.Poll();
                ok = true;
            }
            catch {
                ok = false;
            }
            return ok;
        }

        /// <summary>
        /// Acquires the owning device when there is one and swallows any exception.
        /// </summary>
        public void ResetWrapped() {
            try {
                if(InputBuffer.Owner != null) InputBuffer.Owner.Acquire();
            }
            catch { }
        }

        /// <summary>
        /// Unacquires the owning device when there is one and swallows any exception.
        /// </summary>
        public void ReleaseWrapped() {
            try {
                if(InputBuffer.Owner != null) InputBuffer.Owner.Unacquire();
            }
            catch { }
        }

        /// <summary>
        /// Walks the map's axis entries for RawInput or DirectInput maps, using each entry's
        /// position as its axis slot; other platforms and null entry arrays leave the axis values
        /// unchanged.
        /// </summary>
        private void ReadAxes(bool[] buttons, int[] povs) {
            if(AxisCount <= 0) return;

            InputPlatform platform = hardwareMap.map.platform;

            if(platform == InputPlatform.RawInput) {
                var hwMap = (HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;

                if(hwMap.Axes_orig != null) {
                    for(int i = 0; i < hwMap.Axes_orig.Length; i++) ReadAxis(hwMap.Axes_orig[i], i, buttons, povs);
                }
                return;
            }

            if(platform == InputPlatform.DirectInput) {
                var hwMap = (HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map;

                if(hwMap.Axes_orig != null) {
                    for(int i = 0; i < hwMap.Axes_orig.Length; i++) ReadAxis(hwMap.Axes_orig[i], i, buttons, povs);
                    return;
                }
            }
        }

        private void ReadButtons(bool[] buttons, int[] povs) {
            if(ButtonCount <= 0) return;

            InputPlatform platform = hardwareMap.map.platform;

            if(platform == InputPlatform.RawInput) {
                var hwMap = (HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;

                if(hwMap.Buttons_orig != null) {
                    for(int i = 0; i < hwMap.Buttons_orig.Length; i++) ReadButton(hwMap.Buttons_orig[i], i, buttons, povs);
                }
                return;
            }

            if(platform == InputPlatform.DirectInput) {
                var hwMap = (HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map;

                if(hwMap.Buttons_orig != null) {
                    for(int i = 0; i < hwMap.Buttons_orig.Length; i++) ReadButton(hwMap.Buttons_orig[i], i, buttons, povs);
                    return;
                }
            }
        }

        private void ReadAxis(HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base inOutAxis, int axisIndex, bool[] buttons, int[] povs) {
            // Throws when the map lists more axes than AxisCount, which stops the write past the
            // end of axisValues.
            if(axisIndex >= AxisCount) throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");

            // get the axis value
            axisValues[axisIndex] = ReadAxisValue(inOutAxis, buttons, povs);

            // check to see if the value received any input
            if(!hasInput) {
                // hasInput is only set to true in this class, so once any axis reads nonzero it
                // stays set; only CopyFrom can overwrite it.
                if(axisValues[axisIndex] != 0.0f) {
                    hasInput = true;
                }
            }
        }

        /// <summary>
        /// Throws when the map lists more buttons than ButtonCount, including the 8 slots added for
        /// each hat.
        /// </summary>
        private void ReadButton(HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base inOutButton, int buttonIndex, bool[] buttons, int[] povs) {
            if(buttonIndex >= ButtonCount) throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");

            // get the button value
            buttonStates[buttonIndex] = IsButtonActive(inOutButton, buttons, povs);

            // check to see if the value received any input
            if(!hasInput && buttonStates[buttonIndex]) {
                // Any pressed button sets the same input flag, which later updates do not clear.
                hasInput = true;
            }
        }
    }
}
