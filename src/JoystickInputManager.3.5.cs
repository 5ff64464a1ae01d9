/*
 * Wraps DirectInput game controllers as input-manager joysticks. Each JoystickDevice reads through
 * a ButtonInputSampler (Defaults) and a hardware map. On Update it samples the source and turns
 * the sampled buttons and hat bits into its own axis and button arrays, walking the map's RawInput
 * or DirectInput element lists. It then clears the sampler's flags. FillData copies those arrays
 * into a caller's ControllerDataUpdater, whose counts must match. Initialize2 must run after the
 * device's counts and names are filled in, because it sizes the arrays from them. The outer
 * class's helpers detect plug changes, raise connect and disconnect events, and dispose devices
 * dropped between two lists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Rewired;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Libraries.SharpDX.DirectInput;
using Rewired.Utils;

partial class JoystickInputManager : PlatformInputManager, IJoystickInputPlatform {

    private partial class JoystickDevice : Rewired.Interfaces.IInputManagerJoystick, IInputManagerJoystickPublic {
        #region Fields

        /// <summary>
        /// Starts at -1 and is copied across by CopyStateFrom; GetMatchLevel treats equal values as
        /// the strongest match.
        /// </summary>
        int rewiredIdBacking;
        /// <summary>
        /// A negative value means no system id, which makes systemId return null.
        /// </summary>
        int managerId;
        public Guid hardwareGuid;
        public string controllerName;
        /// <summary>
        /// Readonly, so the sampler instance is fixed for the device's lifetime; CopyStateFrom
        /// copies state into it rather than replacing it.
        /// </summary>
        public readonly ButtonInputSampler Defaults;
        public DirectInputDeviceInfo deviceType;
        public ConnectionType hardwareInfo;
        public string manufacturerName;
        public string fallbackName;
        public int hardwareRevision;
        public Guid deviceInstanceGuid;
        public Guid productGuid;
        /// <summary>
        /// Derived in Initialize2 from fallbackName and productGuid, and used by GetMatchLevel as a
        /// weaker match than instanceGuid.
        /// </summary>
        public Guid identityHash;
        public int connectionIndex;
        public bool hasProductName;
        public string altProductName;
        public string deviceDescription;
        public int axisCount;
        public int buttonCount;
        public int hardwareAxisCount;
        /// <summary>
        /// The physical button count; buttonCount is the total slot count, which adds eight slots
        /// per hat.
        /// </summary>
        public int ButtonCount;
        public int HatCount;
        public bool hasForceFeedback;
        /// <summary>
        /// Sized to axisCount in Initialize2, so it is null until that runs.
        /// </summary>
        float[] axisValues;
        bool[] buttonValues;
        Rewired.HardwareJoystickMap_InputManager hardwareMap;
        Func<BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> hardwareMapFactory;
        bool isVirtual;
        /// <summary>
        /// Latches to true on the first non-zero axis or pressed button; in the shown code only
        /// CopyStateFrom can set it back to false.
        /// </summary>
        bool hasInput;
        bool needsRefresh;

        #endregion
        #region Properties

        [Rewired.CustomObfuscation(rename = false)]
        public int rewiredId {
            get { return rewiredIdBacking; }
            set { rewiredIdBacking = value; }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public int inputManagerId {
            get { return managerId; }
            set { managerId = value; }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public string name {
            // Prefers the map's controller name unless it is the unknown placeholder, then a
            // non-empty alternate product name, then fallbackName.
            get {
                if(controllerName != "Unknown Controller") {
                    return controllerName;
                }
                if(hasProductName && !String.IsNullOrEmpty(altProductName)) {
                    return altProductName;
                }

                return fallbackName;
            }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public long? systemId {
            get {
                return managerId < 0 ? (long?)null : (long)managerId;
            }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public int unityId { get { return 0; } }
        [Rewired.CustomObfuscation(rename = false)]
        public Rewired.Controller.Extension extension { get { return null; } }

        [Rewired.CustomObfuscation(rename = false)]
        public Guid instanceGuid {
            get { return deviceInstanceGuid; }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public Guid persistentGuid {
            get { return this.instanceGuid; }
        }

        #endregion
        #region Constructors

        public JoystickDevice(ButtonInputSampler sourceJoystick, Func<BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager) {
            Defaults = sourceJoystick;
            hardwareMapFactory = getHardwareJoystickMap_InputManager;
            managerId = -1; // not using an IM system id
            rewiredIdBacking = -1; // initial value
        }

        #endregion
        #region Public Methods

        public void Initialize2() {
            // Two devices with the same fallbackName and productGuid get the same hash, so
            // GetMatchLevel can only tell them apart by instance guid.
            identityHash = Rewired.Utils.MiscTools.CreateGuidHashSHA1(fallbackName + productGuid);
            axisCount = hardwareAxisCount;
            // For example, 12 buttons and 1 hat give 12 + 1 * 8 = 20 button slots.
            buttonCount = ButtonCount + HatCount * 8;
            updateDeviceInfo();

            // hardwareMap is dereferenced just below, so it must be non-null once updateDeviceInfo
            // has run.
            axisValues = new float[axisCount];
            buttonValues = new bool[buttonCount];

            hardwareGuid = hardwareMap.hardwareMapIdentifier.guid;
            controllerName = hardwareMap.controllerName;
            // A map identifier guid of Guid.Empty marks the device as virtual.
            isVirtual = hardwareGuid == Guid.Empty;
            // The sampler is enabled before the first Update, so that Update fills the new arrays
            // straight away.
            Defaults.Enable();
            Update();
        }

        [Rewired.CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex) {
        }

        [Rewired.CustomObfuscation(rename = false)]
        public void StopVibration() {
        }

        [Rewired.CustomObfuscation(rename = false)]
        public void Update() {
            // Sampling comes first, then both arrays are read, and only then are the sampler's
            // flags cleared. Clearing earlier would drop this frame's button state before it was
            // translated.
            Defaults.Update3();
            bool[] sourceButtons = Defaults.EffectiveButtonValues;
            int[] sourceHats = Defaults.RecordedEvents.ButtonBits;
            ReadAxes(sourceButtons, sourceHats);
            ReadButtons(sourceButtons, sourceHats);
            Defaults.ClearButtonFlags();
        }

        [Rewired.CustomObfuscation(rename = false)]
        public void FillData(ControllerDataUpdater dataUpdater) {
            // For example, a device with 6 axes throws against an updater built for 4, instead of
            // writing past the updater's arrays.
            if(axisCount != dataUpdater.axisCount || buttonCount != dataUpdater.buttonCount) {
                throw new Exception("This controller signature does not match the data object!");
            }

            for(int i = 0; i < axisCount; i++) {
                dataUpdater.axisValues[i] = axisValues[i];
            }

            for(int i = 0; i < buttonCount; i++) {
                dataUpdater.buttonValues[i] = buttonValues[i];
            }

            // This only ever sets the updater's flag; it never clears it.
            if(hasInput && !dataUpdater.hasReceivedInput) {
                dataUpdater.hasReceivedInput = true;
            }
        }

        /// <summary>
        /// Does nothing for a null source. Ids, values, the input flag and the sampler state are
        /// taken from source.
        /// </summary>
        public void CopyStateFrom(JoystickDevice source) {
            if(source == null) {
                return;
            }

            managerId = source.managerId;
            rewiredIdBacking = source.rewiredIdBacking;

            // Copies only up to the shorter length. For example, 6 axes here and 4 in source
            // copies 4 and leaves the last 2 unchanged.
            for(int i = 0, end = MathTools.Min(axisValues.Length, source.axisValues.Length);
                i < end; i++) {
                axisValues[i] = source.axisValues[i];
            }

            for(int i = 0, end = MathTools.Min(buttonValues.Length, source.buttonValues.Length);
                i < end; i++) {
                buttonValues[i] = source.buttonValues[i];
            }

            hasInput = source.hasInput;
            Defaults.CopyFrom(source.Defaults);
        }

        /// <summary>
        /// Returns 2 for a strong match (same rewired id, or same layout and instance guid), 1 for
        /// same layout and identity hash, and 0 otherwise. Equal rewired ids return 2 before the
        /// counts are compared. For example, matching counts with different instance guids but the
        /// same hash give 1.
        /// </summary>
        public int GetMatchLevel(JoystickDevice o) {
            if(rewiredIdBacking == o.rewiredIdBacking) {
                return 2;
            } else if(ButtonCount != o.ButtonCount) {
                return 0;
            } else if(hardwareAxisCount != o.hardwareAxisCount) {
                return 0;
            } else if(HatCount != o.HatCount) {
                return 0;
            } else if(instanceGuid == o.instanceGuid) {
                return 2;
            } else if(identityHash == o.identityHash) {
                return 1;
            } else {
                return 0;
            }
        }

        BridgedControllerHWInfo CreateHardwareInfo() {
            // ToBridgedController builds its result the same way, through fillDataStructureCommon.
            BridgedControllerHWInfo hw = new BridgedControllerHWInfo();
            fillDataStructureCommon(hw);
            return hw;
        }

        [Rewired.CustomObfuscation(rename = false)]
        public BridgedController ToBridgedController() {
            BridgedController hw = new BridgedController();

            fillDataStructureCommon(hw);
            return hw;
        }

        [Rewired.CustomObfuscation(rename = false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() {
            return new ControllerDisconnectedEventArgs(rewiredIdBacking);
        }
#pragma warning disable 0168
        /// <summary>
        /// A throw from Poll is discarded and reported as false. A null controllerSource also
        /// reaches the catch and gives false.
        /// </summary>
        public bool TryStartPolling() {
            try {
                Defaults.controllerSource.Poll();
            } catch(Exception e) {
                return false;
            }

            return true;
        }
#pragma warning restore 0168

        /// <summary>
        /// A null source is skipped and any exception is swallowed, so the caller never sees a
        /// failure.
        /// </summary>
        public void TryStopPolling() {
            try {
                if(Defaults.controllerSource != null) {
                    Defaults.controllerSource.SetExclusiveMode();
                }
            }
#pragma warning disable 0168
            catch(Exception e) {
            }
#pragma warning restore 0168
        }

        /// <summary>
        /// Like TryStopPolling, this skips a null source and swallows any exception.
        /// </summary>
        public void TryRefreshDevice() {
            try {
                if(Defaults.controllerSource != null) {
                    Defaults.controllerSource.UnsetExclusiveMode();
                }
            }
#pragma warning disable 0168
            catch(Exception e) {
            }
#pragma warning restore 0168
        }

        #endregion
        #region Private Methods

        /// <summary>
        /// Picks the element list by the map's platform; any other platform leaves axisValues as
        /// they were. Map position i writes axisValues[i]. A longer list makes ReadAxis throw, and
        /// a shorter one leaves the trailing slots unchanged.
        /// </summary>
        void ReadAxes(bool[] b, int[] hats) {
            if(axisCount <= 0) return;
            Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base.Axis[] directAxes;

            if(hardwareMap.map.platform == Rewired.InputPlatform.RawInput) {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base casted = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base.Axis[] rawAxes = casted.Axes_orig;
                if(rawAxes == null) {
                    return;
                }

                for(int i = 0, end = rawAxes.Length; i < end; i++) {
                    ReadAxis(rawAxes[i], i, b, hats);
                }
            } else if(hardwareMap.map.platform == Rewired.InputPlatform.DirectInput) {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base casted = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map;
                directAxes = casted.Axes_orig;
                if(directAxes == null) {
                    return;
                }

                for(int i = 0, end = directAxes.Length; i < end; i++) {
                    ReadAxis(directAxes[i], i, b, hats);
                }
            }
        }

        /// <summary>
        /// Mirrors ReadAxes for buttons. A null list, or a platform other than RawInput or
        /// DirectInput, leaves buttonValues unchanged.
        /// </summary>
        void ReadButtons(bool[] bInput, int[] hats) {
            if(buttonCount <= 0) return;

            if(hardwareMap.map.platform == Rewired.InputPlatform.RawInput) {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base casted2 = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base.Button[] rawButtons = casted2.Buttons_orig;
                if(rawButtons == null) {
                    return;
                }

                for(int i = 0, end = rawButtons.Length; i < end; i++) {
                    ReadButton(rawButtons[i], i, bInput, hats);
                }
            } else if(hardwareMap.map.platform == Rewired.InputPlatform.DirectInput) {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base casted = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map;
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base.Button[] buttons = casted.Buttons_orig;
                if(buttons == null) {
                    return;
                }

                for(int i = 0, end = buttons.Length; i < end; i++) {
                    ReadButton(buttons[i], i, bInput, hats);
                }
            }
        }

        void ReadAxis(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base axisInfo, int index, bool[] bInput, int[] hats) {
            // Guards the write below; a map listing more axes than axisCount throws instead of
            // overrunning the array.
            if(index >= axisCount) {
                throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
            }
            axisValues[index] = ReadAxisValue(axisInfo, bInput, hats);
            if(!hasInput && axisValues[index] != 0.0f) {
                hasInput = true;
            }
        }

        void ReadButton(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base buttonInfo, int index, bool[] bInput, int[] hats) {
            // A map listing more buttons than buttonCount throws here, before the array write.
            if(index >= buttonCount) {
                throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            }
            buttonValues[index] = ReadButtonPressed(buttonInfo, bInput, hats);
            if(!hasInput && buttonValues[index]) {
                hasInput = true;
            }
        }
        #endregion
    }

    #region Private Functions

    /// <summary>
    /// Detects whether the set of connected devices has changed.
    /// </summary>
    bool HasDeviceChanged() {

        // If the count doesn't match the cached count, refresh devices.
        int currDeviceCount = directInput.GetDeviceCount(DeviceFlags.GameControl, DeviceEnumFlags.AllDevices); // recount this every update to catch plug events

        // The cache is updated before returning, so the next call returns false unless the count
        // changes again.
        if(connectionCount != currDeviceCount) {
            connectionCount = currDeviceCount;
            return true;
        }

        // Same-count changes are checked only while joysticks are active, through countReporter's
        // state check.
        if(activeJoystickCount > 0 && countReporter.HasStateChanged()) {
            return true;
        }

        return false;
    }

    void NotifyDeviceChanged(JoystickDevice joystick, bool conected) {
        // Each event is raised only when it has subscribers; otherwise the change passes silently.
        if(conected) {
            if(_DeviceConnectedEvent != null)
                _DeviceConnectedEvent(joystick.ToBridgedController());
        } else if(_DeviceDisconnectedEvent != null) {
            _DeviceDisconnectedEvent(joystick.ToControllerDisconnectedEventArgs());
        }
    }

    /// <summary>
    /// Disposes each non-null entry of cleanFrom that original does not contain, using
    /// List.Contains. A null original disposes every non-null entry, and a null cleanFrom does
    /// nothing.
    /// </summary>
    void SyncJoysticks(List<JoystickDevice> original, List<JoystickDevice> cleanFrom) {
        if(cleanFrom == null) return;

        for(int i = 0; i < cleanFrom.Count; i++) {
            if(cleanFrom[i] != null && !(original != null && original.Contains(cleanFrom[i])))
                cleanFrom[i].Dispose3();
        }
    }

    /// <summary>
    /// Calls, including evaluation of their arguments, are removed at compile time unless DEBUGTHIS
    /// is defined.
    /// </summary>
    [Conditional("DEBUGTHIS")]
    void DebugLog(string logMe) {
        Logger.Log(logMe);
    }

    List<DeviceHandle> GetAllJoysticks() {
        // Returns EnumerateDevices' list directly.
        return EnumerateDevices();
    }

    #endregion
}
