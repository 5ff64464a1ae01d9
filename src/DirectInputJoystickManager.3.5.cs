/*
 * Tracks attached game-control devices and wraps each one as a joystick that turns a raw
 * button-event buffer into axis and button arrays through a hardware map. The manager compares the
 * attached-device count, and a connection monitor, to detect changes, then disposes previously
 * known devices missing from the active list. A joystick needs its identity fields set before
 * Initialize2, which loads the default map, sizes the value arrays, starts the buffer and runs a
 * first Update. After that, Update refreshes the arrays from the buffer on each call, FillData
 * copies them into a matching data updater, and CopyStateFrom carries ids and values over from
 * another instance.
 */
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Utils;
using System;
using System.Collections.Generic;

internal partial class DirectInputJoystickManager : PlatformInputManager, IJoystickManager {

    /// <summary>
    /// The stored count is updated as soon as it differs, so the next call compares against the new
    /// value. For example, with 2 stored and 3 attached, it stores 3 and returns true, and a second
    /// call with 3 attached falls through. The connection monitor is only asked while changedCount
    /// is positive.
    /// </summary>
    private bool HasDeviceChanges() {
        int count = directInput.GetDeviceCount(DeviceClass.GameControl, DeviceQuery.AttachedOnly);
        if(deviceCount2 != count) {
            deviceCount2 = count;
            return true;
        }
        if(changedCount > 0 && connectionMonitor.HasStateChanged()) return true;
        return false;
    }

    /// <summary>
    /// Each non-null device in the previous list that the active list does not contain is disposed.
    /// A null active list disposes all of them, and a null previous list does nothing.
    /// </summary>
    private void SyncDevices(List<JoystickDevice> activeDevices, List<JoystickDevice> previousDevices) {
        if(previousDevices == null) return;
        for(int i = 0; i < previousDevices.Count; i++) {
            if(previousDevices[i] == null) continue;
            if(activeDevices != null && activeDevices.Contains(previousDevices[i])) continue;
            previousDevices[i].Dispose5();
        }
    }

    private List<DirectInputDevice> GetJoystickList() {
        return EnumerateJoysticks();
    }

    private partial class JoystickDevice : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic {

        /// <summary>
        /// Both ids start at -1 in the constructor, and systemId reports null while systemHandle is
        /// still negative.
        /// </summary>
        private int rewiredIdentifier;
        private int systemHandle;
        public Guid HardwareMapGuid;
        public string reportedName;
        public readonly ButtonEventBuffer RawSource;
        public DeviceInstance Descriptor;
        public ControllerKind State;
        public string devicePath;
        public string fallbackName;
        public int vendorId;
        public Guid deviceInstanceGuid;
        public Guid hardwareGuidSeed;
        public Guid layoutHash;
        public int flagBits;
        public bool useFallbackName;
        public string alternateName;
        public string hardwareLabel;
        public int axisCount;
        public int buttonCount2;
        public int productVendor;
        public int buttonCount;
        public int hatCount;
        public bool isHidden;
        /// <summary>
        /// These arrays stay null until Initialize2 sizes them, so CopyStateFrom and any read of
        /// the values depend on initialization having run.
        /// </summary>
        private float[] axisValues;
        private bool[] buttonValues;
        private HardwareJoystickMap_InputManager hardwareMap;
        private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareMapResolver;
        private bool hasEmptyMapGuid;
        /// <summary>
        /// ReadAxis and ReadButton only ever set this to true, so it latches on the first nonzero
        /// axis or pressed button. Only CopyStateFrom can overwrite it.
        /// </summary>
        private bool hasInput;
        private bool needsRefresh;


        // Not obfuscated
        [CustomObfuscation(rename = false)]
        public int rewiredId {
            get { return rewiredIdentifier; }
            set { rewiredIdentifier = value; }
        }

        // Not obfuscated
        [CustomObfuscation(rename = false)]
        public int inputManagerId {
            get { return systemHandle; }
            set { systemHandle = value; }
        }

        // Not obfuscated
        [CustomObfuscation(rename = false)]
        public string name {
            get {
                // The map's controller name wins unless it is exactly "Unknown Controller". In
                // that case a non-empty alternateName is used when useFallbackName is set, and
                // otherwise fallbackName is returned.
                if(reportedName != "Unknown Controller") return reportedName;
                if(useFallbackName && !string.IsNullOrEmpty(alternateName)) return alternateName;
                return fallbackName;
            }
        }

        // Not obfuscated
        [CustomObfuscation(rename = false)]
        public long? systemId {
            get {
                if(systemHandle < 0) return null;
                return (long)systemHandle;
            }
        }

        // Not obfuscated
        [CustomObfuscation(rename = false)]
        public int unityId {
            get { return 0; }
        }

        // Not obfuscated
        [CustomObfuscation(rename = false)]
        public Controller.Extension extension {
            get { return null; }
        }

        // Not obfuscated
        [CustomObfuscation(rename = false)]
        public Guid instanceGuid {
            get { return deviceInstanceGuid; }
        }

        // Not obfuscated
        [CustomObfuscation(rename = false)]
        public Guid persistentGuid {
            // The persistent id is the instance guid, so it is as stable as deviceInstanceGuid.
            get { return instanceGuid; }
        }

        // Not obfuscated
        [CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex) {}

        // Not obfuscated
        [CustomObfuscation(rename = false)]
        public void StopVibration() {}


        public JoystickDevice(ButtonEventBuffer sourceJoystick, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager) {
            this.RawSource = sourceJoystick;
            this.hardwareMapResolver = getHardwareJoystickMap_InputManager;

            // -1 marks an id that has not been assigned yet.
            this.systemHandle = -1;
            this.rewiredIdentifier = -1;
        }

        public void Initialize2() {

            // The layout guid is hashed from fallbackName joined with the string form of
            // hardwareGuidSeed. GetMatchScore uses it as the weaker, non-unique match.
            layoutHash = MiscTools.CreateGuidHashSHA1(fallbackName + hardwareGuidSeed);
            // The axis count is taken from productVendor, which GetMatchScore also compares.
            axisCount = productVendor;
            // Each hat occupies 8 button slots after the plain buttons. For example, 12 buttons
            // and 1 hat give 20 slots.
            buttonCount2 = buttonCount + (hatCount * 8);

            LoadDefaultHardwareMap();
            // This reads hardwareMap, so it must follow LoadDefaultHardwareMap.
            HardwareMapGuid = hardwareMap.hardwareMapIdentifier.guid;
            reportedName = hardwareMap.controllerName;

            this.hasEmptyMapGuid = (HardwareMapGuid == Guid.Empty);

            // The arrays are sized only after both counts are computed, so their lengths match
            // what FillData checks.
            this.axisValues = new float[axisCount];
            this.buttonValues = new bool[buttonCount2];

            // The buffer starts before the first Update, so the arrays already hold device state
            // when initialization returns.
            RawSource.Start();
            this.Update(); // update once
        }

        public void CopyStateFrom(JoystickDevice i) {
            if(i == null) return;

            // Must preserve ids
            this.systemHandle = i.systemHandle;
            this.rewiredIdentifier = i.rewiredIdentifier;

            // Only the overlapping prefix is copied. With 6 axes here and 4 in the source, slots 0
            // to 3 are copied and 4 and 5 keep their current values.
            for(int a = 0; a < MathTools.Min(this.axisValues.Length, i.axisValues.Length); a++) {
                this.axisValues[a] = i.axisValues[a];
            }
            for(int a = 0; a < MathTools.Min(this.buttonValues.Length, i.buttonValues.Length); a++) {
                this.buttonValues[a] = i.buttonValues[a];
            }

            this.hasInput = i.hasInput;

            // Update components
            RawSource.Import(i.RawSource);
        }

        // Not obfuscated
        [CustomObfuscation(rename = false)]
        public void Update() {
            // The buffer is advanced first, then axes and buttons read the same snapshot.
            // Per-frame flags are cleared only after both reads have seen them.
            RawSource.ApplyUpdateLoop();
            var buttonValues = RawSource.EffectiveButtonValues;
            var povValues = RawSource.AxisValues.ButtonWords;

            ReadAxes(buttonValues, povValues);
            ReadButtons(buttonValues, povValues);

            RawSource.ClearWasTrueThisFrame();
        }

        // Not obfuscated
        [CustomObfuscation(rename = false)]
        public void FillData(ControllerDataUpdater dataUpdater) {
            // Both counts must equal the updater's, or an exception is thrown before anything is
            // copied. hasReceivedInput is only ever raised here, never cleared.
            if(axisCount != dataUpdater.axisCount) throw new Exception("This controller signature does not match the data object!");
            if(buttonCount2 != dataUpdater.buttonCount) throw new Exception("This controller signature does not match the data object!");
            for(int i = 0; i < axisCount; i++) {
                dataUpdater.axisValues[i] = (this.axisValues[i]);
            }
            for(int i = 0; i < buttonCount2; i++) {
                dataUpdater.buttonValues[i] = (this.buttonValues[i]);
            }

            if(this.hasInput && !dataUpdater.hasReceivedInput) dataUpdater.hasReceivedInput = true;
        }

        public int GetMatchScore(JoystickDevice i) {
            // Equal rewired ids score 2 right away, including two devices that both still hold -1.
            // Otherwise productVendor, buttonCount and hatCount must all agree before the guids
            // are compared. A shared instance guid scores 2, a shared layout hash scores 1, and
            // anything else scores 0.
            if(i.rewiredIdentifier == this.rewiredIdentifier) return 2; // exact match
            if(this.productVendor != i.productVendor) return 0;
            if(this.buttonCount != i.buttonCount) return 0;
            if(this.hatCount != i.hatCount) return 0;

            if(i.instanceGuid == this.instanceGuid) return 2; // can obtain exact unique id
            if(i.layoutHash == this.layoutHash) return 1; // less accurate
            return 0;
        }

        private BridgedControllerHWInfo CreateHardwareInfo() {
            BridgedControllerHWInfo hardwareUIDs = new BridgedControllerHWInfo();
            FillHardwareInfo(hardwareUIDs);
            return hardwareUIDs;
        }

        // Not obfuscated
        [CustomObfuscation(rename = false)]
        public BridgedController ToBridgedController() {
            BridgedController controller = new BridgedController();
            FillControllerInfo(controller);
            return controller;
        }

        // Not obfuscated
        [CustomObfuscation(rename = false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() {
            return new ControllerDisconnectedEventArgs(rewiredIdentifier);
        }

        /// <summary>
        /// Any exception from acquiring the device is swallowed and reported as false.
        /// </summary>
        public bool TryStart() {
            try {
                RawSource.Source.Acquire();
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Release errors are ignored, and a null source is skipped.
        /// </summary>
        public void TryStop() {
            try {
                if(RawSource.Source != null) RawSource.Source.Unacquire();
            } catch { }
        }

        /// <summary>
        /// Only DirectInput and RawInput maps are read. For any other platform, or a null axis
        /// list, the axis values keep their previous contents. The map element's position is used
        /// as the axis slot.
        /// </summary>
        private void ReadAxes(bool[] buttonValues, int[] povValues) {
            if(this.axisCount > 0) {
                InputPlatform platform = this.hardwareMap.map.platform;
                if(platform == InputPlatform.DirectInput) {
                    HardwareJoystickMap.Platform_DirectInput_Base map = (HardwareJoystickMap.Platform_DirectInput_Base)this.hardwareMap.map;
                    var axes = map.Axes_orig;
                    if(axes == null) return;
                    for(int i = 0; i < axes.Length; i++) {
                        ReadAxis(axes[i], i, buttonValues, povValues);
                    }
                } else if(platform == InputPlatform.RawInput) {
                    HardwareJoystickMap.Platform_RawInput_Base map = (HardwareJoystickMap.Platform_RawInput_Base)this.hardwareMap.map;
                    var axes = map.Axes_orig;
                    if(axes == null) return;
                    for(int i = 0; i < axes.Length; i++) {
                        ReadAxis(axes[i], i, buttonValues, povValues);
                    }
                }
            }
        }

        /// <summary>
        /// This mirrors ReadAxes for buttons, with hat-derived button slots counted in
        /// buttonCount2.
        /// </summary>
        private void ReadButtons(bool[] buttonValues, int[] povValues) {
            if(this.buttonCount2 > 0) {
                InputPlatform platform = this.hardwareMap.map.platform;
                if(platform == InputPlatform.DirectInput) {
                    HardwareJoystickMap.Platform_DirectInput_Base map = (HardwareJoystickMap.Platform_DirectInput_Base)this.hardwareMap.map;
                    var buttons = map.Buttons_orig;
                    if(buttons == null) return;
                    for(int i = 0; i < buttons.Length; i++) {
                        ReadButton(buttons[i], i, buttonValues, povValues);
                    }
                } else if(platform == InputPlatform.RawInput) {
                    HardwareJoystickMap.Platform_RawInput_Base map = (HardwareJoystickMap.Platform_RawInput_Base)this.hardwareMap.map;
                    var buttons = map.Buttons_orig;
                    if(buttons == null) return;
                    for(int i = 0; i < buttons.Length; i++) {
                        ReadButton(buttons[i], i, buttonValues, povValues);
                    }
                }
            }
        }

        private void ReadAxis(HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base hcObj, int index, bool[] buttonValues, int[] povValues) {
            // A map listing more axes than axisCount throws here instead of writing past the
            // array.
            if(index >= axisCount) throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
            axisValues[index] = GetElementAxisValue(hcObj, buttonValues, povValues);
            if(!hasInput && axisValues[index] != 0.0f) hasInput = true;
        }

        private void ReadButton(HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base hcObj, int index, bool[] buttonValues, int[] povValues) {
            // A map listing more buttons than buttonCount2, which includes the 8 slots per hat,
            // throws here.
            if(index >= buttonCount2) throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            this.buttonValues[index] = IsButtonSourceActive(hcObj, buttonValues, povValues);
            if(!hasInput && this.buttonValues[index]) hasInput = true;
        }
    }
}
