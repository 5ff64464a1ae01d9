/*
 * Connects DirectInput game controllers to the platform input layer. The manager side spots attach
 * and detach by comparing the enumerated device count, or a lookup's change flag, with stored
 * state. It raises connect and disconnect events and deactivates entries that are no longer
 * present. Each JoystickEntry wraps a polled buffer: Initialize resolves a hardware map and sizes
 * caches, Update polls and runs every mapped axis and button into those caches, and FillData
 * copies them out. CompareWith scores how well two entries match so that UpdateCachedJoystickData
 * can carry state over from an older entry.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;

internal partial class DirectInputManager : PlatformInputManager, IInputSource2 {

    /// <summary>
    /// A true state raises the connected event with a bridged description of the controller, and a
    /// false state raises the disconnected event carrying its rewired id. Nothing is raised when
    /// the matching event has no subscribers.
    /// </summary>
    private void OnConnectionChanged(JoystickEntry joystick, bool state) {
        if(state) {
            if(_DeviceConnectedEvent != null) _DeviceConnectedEvent(joystick.ToBridgedController());
        } else {
            if(_DeviceDisconnectedEvent != null) _DeviceDisconnectedEvent(joystick.ToControllerDisconnectedEventArgs());
        }
    }

    /// <summary>
    /// When the enumerated count differs from the stored count, the new count is stored and true is
    /// returned. For example, stored 2 and enumerated 3 stores 3 and returns true, and the next
    /// call at 3 falls through. With an unchanged count, a change is reported only if at least one
    /// joystick is active and the lookup says its state changed.
    /// </summary>
    private bool HasJoystickCountChanged() {
        int deviceCount = directInput.GetDeviceCount(DeviceType.GameControl, DeviceEnumFilter.AttachedOnly);
        if(attachedDeviceCount != deviceCount) {
            attachedDeviceCount = deviceCount;
            return true;
        } else {
            return (activeJoystickCount > 0 && deviceLookup.HasStateChanged());
        }
    }

    /// <summary>
    /// Each non-null removed entry that is absent from the current list is deactivated. A null
    /// current list deactivates every non-null removed entry, and a null removed list does nothing.
    /// </summary>
    private void NotifyRemovedJoysticks(List<JoystickEntry> currentJoysticks, List<JoystickEntry> removedJoysticks) {
        if(removedJoysticks == null) return;
        for(int i = 0; i < removedJoysticks.Count; i++) {
            if(removedJoysticks[i] == null) continue;
            if(currentJoysticks != null && currentJoysticks.Contains(removedJoysticks[i])) continue;
            removedJoysticks[i].Deactivate();
        }
    }

    /// <summary>
    /// Calls to this method are dropped at compile time unless DEBUGTHIS is defined, so their
    /// message arguments are not even evaluated.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUGTHIS")]
    private void DebugLog(string message) {
        Logger.Log(message);
    }

    private List<DeviceSnapshot> GetJoystickInfos() {
        return BuildJoystickList();
    }

    private partial class JoystickEntry : IInputManagerJoystick, IInputManagerJoystickPublic {

        /// <summary>
        /// Both ids start at -1 from the constructor until assigned, and systemId turns a negative
        /// manager id into null.
        /// </summary>
        private int _rewiredId;
        private int _inputManagerId;

        public Guid _hardwareMapGuid;
        public string _controllerName;
        /// <summary>
        /// Buffer polled and flushed by Update; its raw button and axis values feed the mapping
        /// step.
        /// </summary>
        public readonly ButtonSnapshotBuffer MapData;
        public DeviceInstance Instance;
        public JoystickKind _kind;
        public string _instanceName;
        public string _hardwareProductName;
        public int _deviceIndex;
        public Guid _deviceInstanceGuid;
        public Guid _productGuid;
        /// <summary>
        /// SHA1-derived Guid of the product name plus product Guid, set in Initialize. CompareWith
        /// uses it to recognise the same device model under a different instance.
        /// </summary>
        public Guid _generatedDevicePath;
        public int _deviceSubType;
        public bool _isXUSBCapable;
        public string _xusbName;
        public string _devicePath;

        // Axes
        public int _axisCount;

        // Buttons
        public int _buttonCount;

        // Hardware counts
        public int AxisCount;
        public int ButtonCount;
        /// <summary>
        /// Each hat adds 8 buttons to _buttonCount in Initialize.
        /// </summary>
        public int HatCount;

        public bool _isXInputDevice;

        // Other
        private float[] axisCache;
        /// <summary>
        /// Sized in Initialize; the index is the position of the button in the hardware map.
        /// </summary>
        private bool[] buttonCache;
        private HardwareJoystickMap_InputManager cachedHardwareJoystickMap_InputManager;
        private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> _getHardwareJoystickMap_InputManager;
        private bool _isUnknownController;
        /// <summary>
        /// Latches true the first time any mapped axis is nonzero or any mapped button is pressed.
        /// Only UpdateCachedJoystickData can set it back.
        /// </summary>
        private bool didReceiveInput;
        private bool _isDisconnected;

        #region Properties

        [CustomObfuscation(rename = false)]
        public int rewiredId { get { return _rewiredId; } set { _rewiredId = value; } }
        [CustomObfuscation(rename = false)]
        public int inputManagerId { get { return _inputManagerId; } set { _inputManagerId = value; } }

        [CustomObfuscation(rename = false)]
        public string name {
            // The map's controller name is preferred unless it is the literal "Unknown
            // Controller". The fallback is the XUSB name, when the device is XUSB-capable and that
            // name is non-empty, and otherwise the hardware product name.
            get {
                if(_controllerName != "Unknown Controller") return _controllerName;
                if(_isXUSBCapable) {
                    if(!string.IsNullOrEmpty(_xusbName)) return _xusbName;
                }
                return _hardwareProductName;
            }
        }

        [CustomObfuscation(rename = false)]
        public long? systemId { get { return inputManagerId < 0 ? (long?)null : (long?)inputManagerId; } }
        [CustomObfuscation(rename = false)]
        public int unityId { get { return 0; } }

        [CustomObfuscation(rename = false)]
        public Controller.Extension extension { get { return null; } }

        [CustomObfuscation(rename = false)]
        public Guid instanceGuid { get { return _deviceInstanceGuid; } }
        [CustomObfuscation(rename = false)]
        public Guid persistentGuid { get { return instanceGuid; } }

        #endregion

        #region Haptics

        [CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex) {
        }

        [CustomObfuscation(rename = false)]
        public void StopVibration() {
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Caches stay unallocated until Initialize runs, so Initialize must come before Update,
        /// FillData or use as an UpdateCachedJoystickData source.
        /// </summary>
        public JoystickEntry(ButtonSnapshotBuffer sourceJoystick, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager) {
            MapData = sourceJoystick;
            _getHardwareJoystickMap_InputManager = getHardwareJoystickMap_InputManager;
            _inputManagerId = -1;
            _rewiredId = -1;
        }

        #endregion

        #region Update

        /// <summary>
        /// LoadHardwareMap must run before the cached map is read below. Example: 6 axes, 12
        /// buttons and 1 hat give 6 axes and 12 + 8 = 20 buttons. An empty map Guid marks the
        /// controller as unknown, and the buffer is reset before one forced Update fills the
        /// caches.
        /// </summary>
        public void Initialize() {

            // Calculate generated device path
            _generatedDevicePath = Rewired.Utils.MiscTools.CreateGuidHashSHA1(_hardwareProductName + _productGuid);

            _axisCount = AxisCount;
            _buttonCount = ButtonCount + HatCount * 8;

            LoadHardwareMap();
            _hardwareMapGuid = cachedHardwareJoystickMap_InputManager.hardwareMapIdentifier.guid;
            _controllerName = cachedHardwareJoystickMap_InputManager.controllerName;
            _isUnknownController = _hardwareMapGuid == Guid.Empty;

            axisCache = new float[_axisCount];
            buttonCache = new bool[_buttonCount];

            MapData.Reset();
            Update(); // force update once after initialization
        }

        /// <summary>
        /// Copies ids, the input latch, buffer state and the overlapping prefix of each cache from
        /// an earlier entry. For example, 20 cached buttons against a 16-button source copies
        /// indexes 0 to 15 and leaves the rest as they were.
        /// </summary>
        public void UpdateCachedJoystickData(JoystickEntry updateFrom) {
            if(updateFrom == null) return;
            _inputManagerId = updateFrom._inputManagerId;
            _rewiredId = updateFrom._rewiredId;
            for(int i = 0; i < Rewired.Utils.MathTools.Min(buttonCache.Length, updateFrom.buttonCache.Length); i++) {
                buttonCache[i] = updateFrom.buttonCache[i];
            }
            for(int i = 0; i < Rewired.Utils.MathTools.Min(axisCache.Length, updateFrom.axisCache.Length); i++) {
                axisCache[i] = updateFrom.axisCache[i];
            }
            didReceiveInput = updateFrom.didReceiveInput;
            MapData.UpdateFromSourceJoystick(updateFrom.MapData);
        }

        [CustomObfuscation(rename = false)]
        public void Update() {
            // Polling has to happen before the values are read, and Flush runs only after both
            // mapping passes have consumed them.
            MapData.Poll();
            var buttonValues = MapData.buttonValues;
            var axisValues = MapData.state.axisValues;

            // query mappings
            OnMapAxes(buttonValues, axisValues);
            OnMapButtons(buttonValues, axisValues);

            // flush data
            MapData.Flush();
        }

        private void OnMapAxis(HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base map, int index, bool[] buttonValues, int[] axisValues) {
            // The map's array position is the cache index, so a map with more axes than the
            // controller throws here instead of writing past the cache.
            if(index >= _axisCount) throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
            axisCache[index] = ReadAxisValue(map, buttonValues, axisValues);
            if(!didReceiveInput) {
                if(axisCache[index] != 0.0f) didReceiveInput = true;
            }
        }

        private void OnMapButton(HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base map, int index, bool[] buttonValues, int[] axisValues) {
            if(index >= _buttonCount) throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            buttonCache[index] = EvaluateButtonSource(map, buttonValues, axisValues);
            if(!didReceiveInput) {
                if(buttonCache[index]) didReceiveInput = true;
            }
        }

        #endregion

        [CustomObfuscation(rename = false)]
        public void FillData(ControllerDataUpdater dataUpdater) {
            // Both counts must equal the updater's exactly, or it throws. hasReceivedInput is only
            // ever set to true here, never cleared.
            if(_axisCount != dataUpdater.axisCount || _buttonCount != dataUpdater.buttonCount)
                throw new Exception("This controller signature does not match the data object!");
            for(int i = 0; i < _axisCount; i++) {
                dataUpdater.axisValues[i] = axisCache[i]; // axis value is copied
            }
            for(int i = 0; i < _buttonCount; i++) {
                dataUpdater.buttonValues[i] = buttonCache[i]; // button value is copied
            }
            if(didReceiveInput) dataUpdater.hasReceivedInput = true;
        }

        /// <summary>
        /// Returns 2 for the same controller, 1 for the same model at another instance and 0 for no
        /// match. Ids are compared before counts, so equal ids, including both still at -1, score 2
        /// whatever the counts. After that, differing axis, button or hat counts rule a match out.
        /// </summary>
        public int CompareWith(JoystickEntry other) {

            if(other._rewiredId == _rewiredId) return 2; // same object; ids have priority matching
            if(AxisCount != other.AxisCount) return 0;
            if(ButtonCount != other.ButtonCount) return 0;
            if(HatCount != other.HatCount) return 0;
            if(other.instanceGuid == instanceGuid) return 2; // same object
            if(other._generatedDevicePath == _generatedDevicePath) return 1; // same device, different id

            return 0; // no match
        }

        /// <summary>
        /// Builds a fresh hardware info object through the same apply routine that
        /// ToBridgedController uses.
        /// </summary>
        private BridgedControllerHWInfo GetBridgedControllerHWInfo() {
            var hw = new BridgedControllerHWInfo();
            ApplyBridgedControllerHWInfo(hw);
            return hw;
        }

        [CustomObfuscation(rename = false)]
        public BridgedController ToBridgedController() {
            BridgedController bridgedJoystick = new BridgedController();
            ApplyBridgedControllerHWInfo(bridgedJoystick);
            return bridgedJoystick;
        }

        [CustomObfuscation(rename = false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() {
            return new ControllerDisconnectedEventArgs(_rewiredId);
        }

        /// <summary>
        /// Any exception from asking for the device counts as the device being gone.
        /// </summary>
        public bool CheckStillValid() {
            try {
                MapData.joystick.GetDevice();
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// A null joystick is skipped, and any exception is swallowed so release never propagates.
        /// </summary>
        public void RepeatJoystickRelease() {
            try {
                if(MapData.joystick != null) MapData.joystick.RepeatJoystickRelease();
            } catch { }
        }

        /// <summary>
        /// Same guard as RepeatJoystickRelease: a null joystick is skipped and exceptions are
        /// swallowed.
        /// </summary>
        public void StopJoystickPoll() {
            try {
                if(MapData.joystick != null) MapData.joystick.StopJoystickPoll();
            } catch { }
        }

        /// <summary>
        /// Picks the axis array according to the map's platform and feeds each entry in order.
        /// Platforms other than RawInput and DirectInput, or a null array, map nothing, so the
        /// caches keep their previous values.
        /// </summary>
        void OnMapAxes(bool[] buttonValues, int[] axisValues) {
            HardwareJoystickMap_InputManager map = cachedHardwareJoystickMap_InputManager;
            if(_axisCount <= 0) return;
            InputPlatform platform = map.map.platform;
            if(platform == InputPlatform.RawInput) {

                HardwareJoystickMap.Platform_RawInput_Base.Axis[] rawAxes = ((HardwareJoystickMap.Platform_RawInput_Base)map.map).Axes_orig;
                if(rawAxes != null) {
                    for(int i = 0; i < rawAxes.Length; i++) {
                        OnMapAxis(rawAxes[i], i, buttonValues, axisValues);
                    }
                }

            } else if(platform == InputPlatform.DirectInput) {

                HardwareJoystickMap.Platform_DirectInput_Base.Axis[] directInputAxes = ((HardwareJoystickMap.Platform_DirectInput_Base)map.map).Axes_orig;
                if(directInputAxes != null) {
                    for(int i = 0; i < directInputAxes.Length; i++) {
                        OnMapAxis(directInputAxes[i], i, buttonValues, axisValues);
                    }
                }

            }
        }

        /// <summary>
        /// Mirrors OnMapAxes for buttons: the array position is the cache index, and unmatched
        /// platforms or a null array leave the caches untouched.
        /// </summary>
        void OnMapButtons(bool[] buttonValues, int[] axisValues) {
            HardwareJoystickMap_InputManager map = cachedHardwareJoystickMap_InputManager;
            if(_buttonCount <= 0) return;
            InputPlatform platform = map.map.platform;
            if(platform == InputPlatform.RawInput) {

                HardwareJoystickMap.Platform_RawInput_Base.Button[] rawButtons = ((HardwareJoystickMap.Platform_RawInput_Base)map.map).Buttons_orig;
                if(rawButtons != null) {
                    for(int i = 0; i < rawButtons.Length; i++) {
                        OnMapButton(rawButtons[i], i, buttonValues, axisValues);
                    }
                }

            } else if(platform == InputPlatform.DirectInput) {

                HardwareJoystickMap.Platform_DirectInput_Base.Button[] directInputButtons = ((HardwareJoystickMap.Platform_DirectInput_Base)map.map).Buttons_orig;
                if(directInputButtons != null) {
                    for(int i = 0; i < directInputButtons.Length; i++) {
                        OnMapButton(directInputButtons[i], i, buttonValues, axisValues);
                    }
                }
            }
        }
    }
}
