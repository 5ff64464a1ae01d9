/*
 * Tracks DirectInput game controllers and turns their raw state into data the input system can
 * use. Two device lists are compared by instance guid to raise connect and disconnect events.
 * Records from the old list that are missing from the new one are disposed. Each device is held in
 * a DeviceInfo record. A record is built with its platform data source, has its counts and names
 * set, and then runs Initialize2, which loads its hardware map and sizes its buffers. After that,
 * Update reads the platform state into those buffers and FillData copies them into a
 * ControllerDataUpdater of matching size.
 */
using Rewired;
using Rewired.Data.Mapping.HardwareJoystickMap;
using Rewired.Interfaces;
using System.Collections.Generic;
using System;

internal partial class DirectInputJoystickManager : Rewired.PlatformInputManager, IJoystickSource
{
    #region PRIVATE METHODS

    /// <summary>
    /// Raises one event for each non-null entry in joysticks whose instanceGuid appears nowhere in
    /// otherJoysticks. Passing the new list against the old one with connected true reports
    /// additions, and the reverse with false reports removals. If otherJoysticks is null, every
    /// non-null entry raises an event, and a null joysticks list does nothing.
    /// </summary>
    private void CompareJoystickLists(List<DeviceInfo> joysticks, List<DeviceInfo> otherJoysticks, bool connected) {
        if (joysticks == null) return;
        int count = joysticks.Count;
        int otherCount = otherJoysticks != null ? otherJoysticks.Count : 0;
        for (int i = 0; i < count; i++) {
            DeviceInfo joystick = joysticks[i];
            if (joystick == null) continue;
            bool found = false;
            if (otherJoysticks != null) {
                for (int j = 0; j < otherCount; j++) {
                    DeviceInfo other = otherJoysticks[j];
                    // Matching uses only instanceGuid, which is the record's deviceInstanceId, so
                    // two records for the same physical instance count as one device.
                    if (other == null || !(joystick.instanceGuid == other.instanceGuid)) continue;
                    found = true;
                    break;
                }
            }
            if (found) continue;
            // joysticks[i] is the same object as the local joystick read above.
            RaiseDeviceEvent(joysticks[i], connected);
        }
    }

    /// <summary>
    /// A connect hands listeners a freshly built BridgedController, while a disconnect carries only
    /// the rewired id. Either event is skipped when nothing is subscribed.
    /// </summary>
    private void RaiseDeviceEvent(DeviceInfo joystick, bool connected) {
        if (connected) {
            if (_DeviceConnectedEvent != null) {
                _DeviceConnectedEvent.Invoke(joystick.ToBridgedController());
            }
            return;
        }
        if (_DeviceDisconnectedEvent != null) {
            _DeviceDisconnectedEvent.Invoke(joystick.ToControllerDisconnectedEventArgs());
        }
    }

    /// <summary>
    /// Compares the attached game controller count with the stored connectionCounter and saves the
    /// new count when they differ. For example, with a stored 2 and a current 3, it stores 3 and
    /// returns true. A second call that still sees 3 falls through to the notifier check.
    /// </summary>
    private bool HasDeviceCountChanged() {
        int currentDeviceCount = directInput.GetDeviceCount(DeviceClass.GameController, DeviceEnumFlags.AttachedOnly);
        if (connectionCounter != currentDeviceCount) {
            connectionCounter = currentDeviceCount;
            return true;
        }
        // The change notifier is only consulted when the count is unchanged and at least one
        // joystick is already known.
        if (knownJoystickCount > 0 && changeNotifier.HasChanged()) return true;
        return false;
    }

    /// <summary>
    /// Disposes each non-null record in previous that current does not contain, so records carried
    /// into the new list survive. A null current disposes every record in previous.
    /// </summary>
    private void ResetJoystickList(List<DeviceInfo> current, List<DeviceInfo> previous) {
        if (previous == null) return;
        for (int i = 0; i < previous.Count; i++) {
            if (previous[i] == null) continue;
            if (current != null && current.Contains(previous[i])) continue;
            previous[i].Dispose3();
        }
    }

    /// <summary>
    /// The Conditional attribute removes calls to this method, and the evaluation of their
    /// arguments, unless DEBUGTHIS is defined where the call is compiled.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUGTHIS")]
    private void LogDebugMessage(string text) {
        Rewired.Logger.Log(text);
    }

    private List<DetectedDevice> GetJoystickRecords() {
        return BuildDeviceList();
    }

    #endregion

    private partial class DeviceInfo : IInputManagerJoystick, IInputManagerJoystickPublic
    {
        /// <summary>
        /// Both ids start at -1 from the constructor and are assigned later through the public
        /// properties.
        /// </summary>
        private int rewiredIdValue;
        private int inputManagerIdValue;
        public Guid hardwareGuid;
        public string hardwareControllerName;
        public readonly DeviceDataSource PlatformData;
        public DeviceInstance hardwareIdentity;
        public ControllerCategory joystickLayout;
        public string productName;
        public string defaultName;
        public int hardwareIndex;
        public Guid deviceInstanceId;
        public Guid productGuid;
        public Guid persistentGuidHash;
        public int rawSlot;
        public bool useProductNameFallback;
        public string productNameFallback;
        public string serialNumber;
        public int axisCount;
        public int MappedButtonCount;
        public int hardwareAxisCount;
        public int ButtonCount;
        public int HatCount;
        public bool isVirtual;
        /// <summary>
        /// Sized to axisCount in Initialize2 and filled by index from the hardware map's axis list.
        /// </summary>
        private float[] axisValues;
        /// <summary>
        /// Sized to MappedButtonCount in Initialize2, so the hat slots follow the real buttons.
        /// </summary>
        private bool[] buttonStates;
        private HardwareJoystickMap_InputManager hardwareMap;
        private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareMapFactory;
        private bool hasNoHardwareGuid;
        /// <summary>
        /// Set when an axis reads nonzero. FillData uses it to flip the updater's hasReceivedInput.
        /// </summary>
        private bool anyButtonPressed;
        private bool isInitialized;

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

        /// <summary>
        /// Prefers the hardware map's controller name unless it is the "Unknown Controller"
        /// placeholder. After that comes the product name fallback when it is enabled and
        /// non-empty, and then defaultName.
        /// </summary>
        [CustomObfuscation(rename = false)]
        public string name {
            get {
                if (hardwareControllerName != "Unknown Controller") return hardwareControllerName;
                if (useProductNameFallback && !string.IsNullOrEmpty(productNameFallback)) return productNameFallback;
                return defaultName;
            }
        }

        /// <summary>
        /// Returns null while the id is negative, such as the initial -1, and otherwise the id
        /// widened to long.
        /// </summary>
        [CustomObfuscation(rename = false)]
        public long? systemId {
            get {
                if (inputManagerIdValue < 0) return null;
                return inputManagerIdValue;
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
            get { return deviceInstanceId; }
        }

        [CustomObfuscation(rename = false)]
        public Guid persistentGuid {
            get { return instanceGuid; }
        }

        [CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex) {
        }

        [CustomObfuscation(rename = false)]
        public void StopVibration() {
        }

        /// <summary>
        /// Only the source and the map factory are stored here. Counts, names and guids must be
        /// assigned before Initialize2 runs.
        /// </summary>
        public DeviceInfo(DeviceDataSource sourceJoystick, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager) {
            PlatformData = sourceJoystick;
            hardwareMapFactory = getHardwareJoystickMap_InputManager;
            inputManagerIdValue = -1;
            rewiredIdValue = -1;
        }

        /// <summary>
        /// The SHA-1 hash is taken over defaultName joined with the text of productGuid, so devices
        /// of the same model with the same default name share it.
        /// </summary>
        public void Initialize2() {
            persistentGuidHash = Rewired.Utils.MiscTools.CreateGuidHashSHA1(string.Concat(defaultName, productGuid));
            // axisCount is set from hardwareAxisCount, not from HatCount, so the axis buffer and
            // the FillData signature both follow hardwareAxisCount. Changing either field alters
            // the size the data object must match.
            axisCount = hardwareAxisCount;
            // Each hat reserves 8 button slots after the real buttons. For example, 12 buttons
            // and 4 hats give 12 + 4 * 8 = 44 mapped buttons.
            MappedButtonCount = ButtonCount + HatCount * 8;
            // Must run before the next lines, which read the map's guid and controller name, and
            // before Update, which reads hardwareMap.map.
            LoadDefaultHardwareMap();
            hardwareGuid = hardwareMap.hardwareMapIdentifier.guid;
            hardwareControllerName = hardwareMap.controllerName;
            hasNoHardwareGuid = hardwareGuid == Guid.Empty;
            axisValues = new float[axisCount];
            buttonStates = new bool[MappedButtonCount];
            // Updates are enabled and one Update runs right away, so the buffers hold current
            // state as soon as initialization returns.
            PlatformData.EnableUpdates();
            Update();
        }

        /// <summary>
        /// Copies the ids and the overlapping prefix of each buffer. For example, 44 local buttons
        /// against 40 in other copies the first 40 and leaves the last 4 as they were. Both records
        /// need allocated buffers, which Initialize2 provides.
        /// </summary>
        public void CopyFrom(DeviceInfo other) {
            if (other == null) return;
            inputManagerIdValue = other.inputManagerIdValue;
            rewiredIdValue = other.rewiredIdValue;
            for (int i = 0; i < Rewired.Utils.MathTools.Min(buttonStates.Length, other.buttonStates.Length); i++) {
                buttonStates[i] = other.buttonStates[i];
            }
            for (int i = 0; i < Rewired.Utils.MathTools.Min(axisValues.Length, other.axisValues.Length); i++) {
                axisValues[i] = other.axisValues[i];
            }
            anyButtonPressed = other.anyButtonPressed;
            PlatformData.CopyFrom(other.PlatformData);
        }

        [CustomObfuscation(rename = false)]
        public void Update() {
            // The platform loop is applied before its buffers are read, and the frame flags are
            // cleared only after both copies have used them.
            PlatformData.ApplyUpdateLoop();
            bool[] effectiveValues = PlatformData.CurrentEffectiveValues;
            int[] buttonWords = PlatformData.StateBuffer.ButtonWords;
            CopyAxisValues(effectiveValues, buttonWords);
            CopyButtonValues(effectiveValues, buttonWords);
            PlatformData.ClearFrameFlags();
        }

        [CustomObfuscation(rename = false)]
        public void FillData(ControllerDataUpdater dataUpdater) {
            // Throws on any size mismatch before writing anything, so the updater is never partly
            // filled. hasReceivedInput is only ever raised from false to true here.
            if (axisCount != dataUpdater.axisCount || MappedButtonCount != dataUpdater.buttonCount) {
                throw new Exception("This controller signature does not match the data object!");
            }
            for (int i = 0; i < axisCount; i++) {
                dataUpdater.axisValues[i] = axisValues[i];
            }
            for (int i = 0; i < MappedButtonCount; i++) {
                dataUpdater.buttonValues[i] = buttonStates[i];
            }
            if (anyButtonPressed && !dataUpdater.hasReceivedInput) {
                dataUpdater.hasReceivedInput = true;
            }
        }

        /// <summary>
        /// Returns 2 for a definite match (same rewired id, or same instance guid once counts
        /// agree), 1 for a probable match by persistent hash, and 0 otherwise. The rewired id check
        /// runs before the count checks, so it matches even when those differ.
        /// </summary>
        public int CompareIdentity(DeviceInfo other) {
            // Two records whose ids are both still -1 also return 2 at this check.
            if (other.rewiredIdValue == rewiredIdValue) return 2;
            if (hardwareAxisCount != other.hardwareAxisCount) return 0;
            if (ButtonCount != other.ButtonCount) return 0;
            if (HatCount != other.HatCount) return 0;
            if (other.instanceGuid == instanceGuid) return 2;
            // Because the hash comes from defaultName and productGuid, a different unit of the
            // same model yields 1 here when the counts agree.
            if (other.persistentGuidHash == persistentGuidHash) return 1;
            return 0;
        }

        private BridgedControllerHWInfo CreateHardwareInfo() {
            BridgedControllerHWInfo info = new BridgedControllerHWInfo();
            FillHardwareInfo(info);
            return info;
        }

        [CustomObfuscation(rename = false)]
        public BridgedController ToBridgedController() {
            BridgedController controller = new BridgedController();
            FillControllerInfo(controller);
            return controller;
        }

        [CustomObfuscation(rename = false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() {
            return new ControllerDisconnectedEventArgs(rewiredIdValue);
        }

        /// <summary>
        /// Any exception from Acquire, including one from a null inputSource2, results in false.
        /// </summary>
        public bool TryOpenSource() {
            try {
                PlatformData.inputSource2.Acquire();
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// A null source is skipped and any exception from Unacquire is swallowed, so the release
        /// never throws.
        /// </summary>
        public void ReleaseSource() {
            try {
                if (PlatformData.inputSource2 != null) {
                    PlatformData.inputSource2.Unacquire();
                }
            } catch {
            }
        }

        /// <summary>
        /// Same guard as ReleaseSource. A failed Poll is swallowed and Update still reads whatever
        /// state the source last held.
        /// </summary>
        public void PollSource() {
            try {
                if (PlatformData.inputSource2 != null) {
                    PlatformData.inputSource2.Poll();
                }
            } catch {
            }
        }

        /// <summary>
        /// Dispatches on the map's platform and casts it to the matching base type. A map for any
        /// other platform leaves axisValues unchanged. Map axis i always writes buffer slot i.
        /// </summary>
        private void CopyAxisValues(bool[] effectiveValues, int[] buttonWords) {
            if (axisCount <= 0) return;
            InputPlatform platform = hardwareMap.map.platform;
            if (platform == InputPlatform.RawInput) {
                Platform_RawInput_Base rawInputMap = (Platform_RawInput_Base)hardwareMap.map;
                Platform_RawInput_Base.Axis[] axes = rawInputMap.Axes_orig;
                if (axes == null) return;
                for (int i = 0; i < axes.Length; i++) {
                    ProcessAxis(axes[i], i, effectiveValues, buttonWords);
                }
                return;
            }
            if (platform != InputPlatform.DirectInput) return;
            Platform_DirectInput_Base directInputMap = (Platform_DirectInput_Base)hardwareMap.map;
            Platform_DirectInput_Base.Axis[] directInputAxes = directInputMap.Axes_orig;
            if (directInputAxes == null) return;
            for (int i = 0; i < directInputAxes.Length; i++) {
                ProcessAxis(directInputAxes[i], i, effectiveValues, buttonWords);
            }
        }

        /// <summary>
        /// Mirrors CopyAxisValues for buttons. Map button i writes buttonStates slot i, and a map
        /// for an unhandled platform leaves the buttons unchanged.
        /// </summary>
        private void CopyButtonValues(bool[] effectiveValues, int[] buttonWords) {
            if (MappedButtonCount <= 0) return;
            InputPlatform platform = hardwareMap.map.platform;
            if (platform == InputPlatform.RawInput) {
                Platform_RawInput_Base rawInputMap = (Platform_RawInput_Base)hardwareMap.map;
                Platform_RawInput_Base.Button[] buttons = rawInputMap.Buttons_orig;
                if (buttons == null) return;
                for (int i = 0; i < buttons.Length; i++) {
                    UpdateButtonState(buttons[i], i, effectiveValues, buttonWords);
                }
                return;
            }
            if (platform != InputPlatform.DirectInput) return;
            Platform_DirectInput_Base directInputMap = (Platform_DirectInput_Base)hardwareMap.map;
            Platform_DirectInput_Base.Button[] directInputButtons = directInputMap.Buttons_orig;
            if (directInputButtons == null) return;
            for (int i = 0; i < directInputButtons.Length; i++) {
                UpdateButtonState(directInputButtons[i], i, effectiveValues, buttonWords);
            }
        }

        /// <summary>
        /// Throws once the map lists more axes than axisCount. For example, with axisCount 6 and a
        /// map of 7 axes, slots 0 to 5 are written and index 6 throws. A shorter map leaves the
        /// trailing slots holding their previous values.
        /// </summary>
        private void ProcessAxis(Platform_RawOrDirectInput.Axis_Base axis, int index, bool[] effectiveValues, int[] buttonWords) {
            if (index >= axisCount) {
                throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
            }
            axisValues[index] = ReadAxisValue(axis, effectiveValues, buttonWords);
            if (!anyButtonPressed && axisValues[index] != 0f) {
                anyButtonPressed = true;
            }
        }
    }
}
