/*
 * Tracks joystick devices for the platform input manager: it polls a gamepad count and a change
 * notifier to spot connection changes, raises connect and disconnect events, and disposes devices
 * that drop out of a list. The nested JoystickDevice wraps a button reader and a hardware map.
 * RefreshFromHardware must run before Update or FillData, because it loads the map and sizes the
 * value arrays both rely on. Each Update turns raw reader states into cached axis and button
 * values through the map's entries. MatchScore and CopyStateFrom let a newly enumerated device
 * take over an earlier device's ids and values.
 */
using System;
using System.Collections.Generic;

using Rewired;
using Rewired.Interfaces;

using Rewired.Utils;
using Rewired.Data.Mapping;

/// <summary>
/// Input Manager for Rewired
/// </summary>
internal partial class JoystickInputManager : PlatformInputManager, IJoystickPlatform {

    /// <summary>
    /// A connect is reported as a BridgedController filled from the device's hardware info, while a
    /// disconnect carries only the rewired id. Events with no subscribers are skipped.
    /// </summary>
    void NotifyDeviceChange(JoystickDevice info, bool connected) {
        if(connected) {
            if(_DeviceConnectedEvent != null) _DeviceConnectedEvent(info.ToBridgedController());
        } else {
            if(_DeviceDisconnectedEvent != null) _DeviceDisconnectedEvent(info.ToControllerDisconnectedEventArgs());
        }
    }

    /// <summary>
    /// A count that differs from the stored deviceCount2 is saved before returning true, so the
    /// same change is reported once. When the count is unchanged, connectionNotifier decides, but
    /// only while at least one device is counted as connected.
    /// </summary>
    bool HasDeviceCountChanged() {

        // Check device count
        int deviceCount = directInput.GetDeviceCount(DeviceTypeFilter.Gamepad2, DeviceEnumFlags.AttachedOnly);
        if(deviceCount2 != deviceCount) {
            deviceCount2 = deviceCount;
            return true;
        }

        if(connectedCount > 0) {
            if(connectionNotifier.HasChanged()) return true;
        }
        return false;
    }

    /// <summary>
    /// Disposes each non-null entry of replaceMap that is not also in devices; with devices null,
    /// every non-null entry is disposed. A device present in both lists is kept.
    /// </summary>
    void SyncDeviceList(List<JoystickDevice> devices, List<JoystickDevice> replaceMap) {
        if(replaceMap == null) return;

        for(int count = 0; count < replaceMap.Count; count++) {
            if(replaceMap[count] == null) continue;

            if(devices == null || !devices.Contains(replaceMap[count])) {
                // Dispose of removed devices
                replaceMap[count].Dispose5();
            }
        }
    }

    /// <summary>
    /// Calls to this method, including evaluation of their arguments, are removed unless the
    /// DEBUGTHIS symbol is defined.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUGTHIS")]
    void LogDebug(string message) {
        Logger.Log(message);
    }

    List<DeviceRecord> GetJoystickInfoList() {
        return EnumerateDevices();
    }

    private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic {

        /// <summary>
        /// Both ids start at -1 for unassigned; systemId reports null while the input manager id is
        /// negative.
        /// </summary>
        int rewiredIdBacking = -1;
        int inputManagerIdBacking = -1;
        public Guid ControllerTypeGuid;
        public string hardwareName;
        public readonly JoystickButtonReader ButtonReader;
        public DirectInputDevice hardwareIdentity;
        public ButtonCode HardwareType;
        public string InstanceName;
        public string ProductName;
        public int ProductId;
        public Guid cachedInstanceGuid;
        public Guid PidVidGuid;
        public Guid identityHash;
        public int Priority;
        public bool IsBluetoothDevice;
        public string BluetoothDeviceName;
        public string DefinitionMatchTag;
        public int AxisCount;
        public int ButtonCount2;
        public int HardwareAxisCount;
        public int ButtonCount;
        public int HardwareHatCount;
        public bool IsXInputDevice;
        float[] axisValues;
        bool[] buttonValues;
        HardwareJoystickMap_InputManager hardwareMap;
        readonly Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareMapFactory;
        private bool hasEmptyGuid;
        private bool hasReceivedInput;
        private bool isDisposed;

        [CustomObfuscation(rename=false)]
        public int rewiredId { get { return rewiredIdBacking; } set { rewiredIdBacking = value; } }
        [CustomObfuscation(rename=false)]
        public int inputManagerId { get { return inputManagerIdBacking; } set { inputManagerIdBacking = value; } } // Joystick index
        /// <summary>
        /// When the map names the device "Unknown Controller", a Bluetooth device with a non-empty
        /// Bluetooth name uses that name, and any other device uses ProductName.
        /// </summary>
        [CustomObfuscation(rename=false)]
        public string name { get { if(hardwareName != "Unknown Controller") return hardwareName; if(IsBluetoothDevice && !string.IsNullOrEmpty(BluetoothDeviceName)) return BluetoothDeviceName; return ProductName; } }
        [CustomObfuscation(rename=false)]
        public long? systemId { get { if(inputManagerIdBacking < 0) return null; return (long)inputManagerIdBacking; } }
        [CustomObfuscation(rename=false)]
        public int unityId { get { return 0; } } // doesn't apply to input manager controllers
        [CustomObfuscation(rename=false)]
        public Rewired.Controller.Extension extension { get { return null; } }
        [CustomObfuscation(rename=false)]
        public Guid instanceGuid { get { return cachedInstanceGuid; } }
        /// <summary>
        /// The persistent guid is the instance guid, so it identifies this physical unit rather
        /// than its model.
        /// </summary>
        [CustomObfuscation(rename=false)]
        public Guid persistentGuid { get { return instanceGuid; } }
        /// <summary>
        /// Vibration is not supported here; both vibration methods do nothing.
        /// </summary>
        [CustomObfuscation(rename=false)]
        public void SetVibration(float amount, int motorIndex) {
        }
        [CustomObfuscation(rename=false)]
        public void StopVibration() {
        }

        /// <summary>
        /// Only the reader and the map factory are stored here; counts, guids, arrays and the map
        /// are filled in later by RefreshFromHardware.
        /// </summary>
        public JoystickDevice(JoystickButtonReader sourceJoystick, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager) {
            this.ButtonReader = sourceJoystick;
            this.hardwareMapFactory = getHardwareJoystickMap_InputManager;
            inputManagerIdBacking = -1;
            rewiredIdBacking = -1;
        }

        public void RefreshFromHardware() {

            // The hash comes from the product name plus the PidVid guid, so two units of the same
            // model share it, unlike their instance guids.
            identityHash = MiscTools.CreateGuidHashSHA1(ProductName + PidVidGuid);

            AxisCount = HardwareAxisCount;
            // Each hat counts as eight logical buttons after the raw ones, e.g. 12 buttons and 1
            // hat give 20.
            ButtonCount2 = ButtonCount + HardwareHatCount * 8;

            // Get hardware joystick map
            LoadDefaultHardwareMap();

            // These reads need the map just loaded; hasEmptyGuid is true when the map carries no
            // identifier.
            ControllerTypeGuid = hardwareMap.hardwareMapIdentifier.guid;
            hardwareName = hardwareMap.controllerName;
            hasEmptyGuid = ControllerTypeGuid == Guid.Empty;

            // Update and FillData index these arrays up to AxisCount and ButtonCount2, so they
            // must be sized after those counts are set.
            axisValues = new float[AxisCount];
            buttonValues = new bool[ButtonCount2];

            ButtonReader.EnableUpdates();

            // Priming the values here lets the first FillData report current state instead of
            // zeros.
            Update(); // initialize first
        }

        /// <summary>
        /// Both devices must already be refreshed so their arrays exist. Only the overlapping
        /// prefix is copied: if the old device had 10 buttons and this one has 12, buttons 0 to 9
        /// are copied and 10 and 11 keep their own values.
        /// </summary>
        public void CopyStateFrom(JoystickDevice j) {
            if(j == null) return;

            inputManagerIdBacking = j.inputManagerIdBacking;
            rewiredIdBacking = j.rewiredIdBacking;

            for(int i = 0; i < MathTools.Min(buttonValues.Length, j.buttonValues.Length); i++) buttonValues[i] = j.buttonValues[i];
            for(int i = 0; i < MathTools.Min(axisValues.Length, j.axisValues.Length); i++) axisValues[i] = j.axisValues[i];

            hasReceivedInput = j.hasReceivedInput;
            ButtonReader.MergeFrom(j.ButtonReader);
        }

        [CustomObfuscation(rename=false)]
        public void Update() {

            // Update raw values
            ButtonReader.UpdateButtons();
            bool[] buttonStates = ButtonReader.ButtonStates;
            // The reader's raw integer values go to the axis and button reads alongside the
            // boolean states.
            int[] values = ButtonReader.Snapshot.Values;

            // Set values
            UpdateAxes(buttonStates, values);
            UpdateButtons(buttonStates, values);

            // Flags are cleared only after both passes, so axes and buttons see the same frame's
            // flags.
            ButtonReader.ClearFrameFlags();
        }

        [CustomObfuscation(rename=false)]
        public void FillData(ControllerDataUpdater dataUpdater) {
            // Counts must match the data object exactly. Received input is only ever switched on
            // in the data object, never cleared here.
            if(AxisCount != dataUpdater.axisCount) throw new Exception("This controller signature does not match the data object!");
            if(ButtonCount2 != dataUpdater.buttonCount) throw new Exception("This controller signature does not match the data object!");

            for(int i = 0; i < AxisCount; i++) dataUpdater.axisValues[i] = axisValues[i];
            for(int i = 0; i < ButtonCount2; i++) dataUpdater.buttonValues[i] = buttonValues[i];

            if(hasReceivedInput && !dataUpdater.hasReceivedInput) dataUpdater.hasReceivedInput = true;

        }
        

        /// <summary>
        /// Scores 2 for the same rewired id or, when the layouts match, the same instance guid; 1
        /// for the same model hash; 0 otherwise. The id test comes before the layout tests, so a
        /// shared id scores 2 even if the axis, button or hat counts differ.
        /// </summary>
        public int MatchScore(JoystickDevice j) {
            if(j.rewiredIdBacking == this.rewiredIdBacking) return 2;
            if(this.HardwareAxisCount != j.HardwareAxisCount) return 0;
            if(this.ButtonCount != j.ButtonCount) return 0;
            if(this.HardwareHatCount != j.HardwareHatCount) return 0;

            // We need instanceGuid matching because if user has two identical controllers we could mess up controllerID being swapped.
            if(j.instanceGuid == this.instanceGuid) return 2;

            if(j.identityHash == this.identityHash) return 1;

            return 0;
        }

        /// <summary>
        /// Builds a standalone hardware info record from the same fields used for the connect
        /// event.
        /// </summary>
        private BridgedControllerHWInfo CreateHardwareInfo() {
            BridgedControllerHWInfo info = new BridgedControllerHWInfo();
            FillHardwareInfo(info);
            return info;
        }

        [CustomObfuscation(rename=false)]
        public BridgedController ToBridgedController() {
            var value = new BridgedController();
            FillHardwareInfo(value);
            return value;
        }

        [CustomObfuscation(rename=false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() {
            return new ControllerDisconnectedEventArgs(rewiredIdBacking);
        }

        /// <summary>
        /// Any exception from starting the sink becomes a false result.
        /// </summary>
        public bool TryStartSink() {
            try {
                ButtonReader.Source.StartSink();
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// A missing source is skipped, and exceptions from suspending or resuming are swallowed,
        /// so these calls never throw.
        /// </summary>
        public void SuspendSink() {
            try {
                if(ButtonReader.Source != null) ButtonReader.Source.SuspendSink();
            } catch {
            }
        }

        public void ResumeSink() {
            try {
                if(ButtonReader.Source != null) ButtonReader.Source.ResumeSink();
            } catch {
            }
        }

        /// <summary>
        /// Map entries are applied by position: entry i writes axisValues[i]. On any platform other
        /// than RawInput or DirectInput, the values stay unchanged.
        /// </summary>
        void UpdateAxes(bool[] buttonStates, int[] values) {
            if(AxisCount <= 0) return;

            InputPlatform platform = hardwareMap.map.platform;

            if(platform == InputPlatform.RawInput) {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base rawInputMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base.Axis[] axes = rawInputMap.Axes_orig;
                if(axes == null) return;
                for(int i = 0; i < axes.Length; i++) ProcessAxis(axes[i], i, buttonStates, values);
            } else if(platform == InputPlatform.DirectInput) {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base directInputMap = hardwareMap.map as Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base;
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base.Axis[] axes = directInputMap.Axes_orig;
                if(axes != null) {
                    for(int i = 0; i < axes.Length; i++) ProcessAxis(axes[i], i, buttonStates, values);
                }
            }
        }

        void ProcessAxis(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base a, int index, bool[] buttonStates, int[] values) {
            // A map with more entries than AxisCount throws here; a map with fewer leaves the
            // trailing values unchanged.
            if(index >= AxisCount) throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
            axisValues[index] = ReadAxis(a, buttonStates, values);
            // Once any axis reads non-zero, the flag stays set; within this class only
            // CopyStateFrom can change it again.
            if(!hasReceivedInput && axisValues[index] != 0.0f) hasReceivedInput = true;
        }

        /// <summary>
        /// Follows the same per-platform, by-position pattern as UpdateAxes, writing into
        /// buttonValues.
        /// </summary>
        void UpdateButtons(bool[] buttonStates, int[] values) {
            if(ButtonCount2 <= 0) return;

            InputPlatform platform = hardwareMap.map.platform;

            if(platform == InputPlatform.RawInput) {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base rawInputMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base.Button[] buttons = rawInputMap.Buttons_orig;
                if(buttons == null) return;
                for(int i = 0; i < buttons.Length; i++) ProcessButton(buttons[i], i, buttonStates, values);
            } else if(platform == InputPlatform.DirectInput) {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base directInputMap = hardwareMap.map as Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base;
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base.Button[] buttons = directInputMap.Buttons_orig;
                if(buttons != null) {
                    for(int i = 0; i < buttons.Length; i++) ProcessButton(buttons[i], i, buttonStates, values);
                }
            }
        }

        void ProcessButton(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base b, int index, bool[] buttonStates, int[] values) {
            // A map with more button entries than ButtonCount2, which already includes the eight
            // slots per hat, throws here.
            if(index >= ButtonCount2) throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            buttonValues[index] = ReadButton(b, buttonStates, values);
            // The first pressed button sets the same received-input flag as a non-zero axis.
            if(!hasReceivedInput && buttonValues[index]) hasReceivedInput = true;
        }
    }
}
