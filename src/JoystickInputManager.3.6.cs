using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Utils;
using System;
using System.Collections.Generic;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IDirectInputSource {

    // Input device specifics

    partial class JoystickDevice : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic
    {

        // Input device identification public fields (required)

        [CustomObfuscation(rename = false)]
        public int rewiredId { get { return rewiredIdValue; } set { rewiredIdValue = value; } }
        [CustomObfuscation(rename = false)]
        public int inputManagerId { get { return SortOrder; } set { SortOrder = value; } }

        [CustomObfuscation(rename = false)]
        public String name
        {
            get
            {
                // The name from the hardware map is used unless it is the generic placeholder;
                // after that comes the Bluetooth name, then the product name.
                if (controllerName != "Unknown Controller") return controllerName;
                if (IsBluetooth && !String.IsNullOrEmpty(BluetoothName)) return BluetoothName;
                return ProductName;
            }
        }

        [CustomObfuscation(rename = false)]
        public Nullable<Int64> systemId { get { return SortOrder < 0 ? (Nullable<Int64>)null : (Nullable<Int64>)((Int64)SortOrder); } }
        [CustomObfuscation(rename = false)]
        public int unityId { get { return 0; } }
        [CustomObfuscation(rename = false)]
        public Controller.Extension extension { get { return null; } }
        [CustomObfuscation(rename = false)]
        public Guid instanceGuid { get { return instanceGuidValue; } }
        /// <summary>
        /// The persistent GUID is the instance GUID, so it is not stable across machines or
        /// reconnects in the way persistentHash is.
        /// </summary>
        [CustomObfuscation(rename = false)]
        public Guid persistentGuid { get { return instanceGuid; } }

        // Input device specific public fields

        public Guid ControllerTypeGuid;
        public String controllerName;
        public readonly JoystickInputManager.DirectInputMapping InputMap;
        public IDeviceInstance hardwareIdentity;
        public JoystickInputManager.ConnectionKind DeviceKind;
        public String InstanceName;
        public String ProductName;
        public int ProductId;
        public Guid instanceGuidValue;
        public Guid HardwarePidVid;
        public Guid persistentHash;
        public int SortPriority;
        public bool IsBluetooth;
        public String BluetoothName;
        public String DefinitionTag;
        public int AxisCount;
        public int ButtonCount;
        public int HardwareAxisCount;
        public int ButtonCount2;
        public int HardwareHatCount;
        public bool IsXInputDevice;

        // Input device specific private fields

        private int rewiredIdValue;
        private int SortOrder;
        private float[] AxisValues;
        private bool[] ButtonStates;
        private HardwareJoystickMap_InputManager HardwareMap;
        private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> HardwareMapFactory;
        private bool HatsInitialized;
        private bool inputChanged;
        private bool IsDisposed;

        // Input device constructor (required)

        public JoystickDevice(JoystickInputManager.DirectInputMapping sourceJoystick, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager)
        {
            this.InputMap = sourceJoystick;
            this.HardwareMapFactory = getHardwareJoystickMap_InputManager;
            // Minus one marks that no Rewired id has been given yet.
            this.rewiredIdValue = -1;
            unchecked
            {
                this.SortOrder = (int)-1;
            }
        }

        // Method initializes the joystick and do any necessary initialization before it is polled for the first time

        public void Initialize2()
        {
            // This hash comes only from product name and PID/VID, so two identical controllers get
            // the same value; MatchLevel uses that to report a hardware-level match.
            persistentHash = MiscTools.CreateGuidHashSHA1(String.Concat(ProductName, HardwarePidVid));

            // Count the buttons and axes that are available
            this.AxisCount = HardwareAxisCount;
            // Each hat takes eight button slots (count shifted left by 3), so 2 buttons plus 1 hat
            // gives 2 + 8 = 10 button values.
            this.ButtonCount = ButtonCount2 + (this.HardwareHatCount << 3);

            // The hardware map must be loaded before the type GUID and controller name are read
            // from it, and before the axis and button arrays are sized for reading.
            this.LoadHardwareMap();
            this.ControllerTypeGuid = this.HardwareMap.hardwareMapIdentifier.guid;
            this.controllerName = this.HardwareMap.controllerName;
            // Hats count as already set up only when the hardware map carries an empty type GUID.
            this.HatsInitialized = this.ControllerTypeGuid == Guid.Empty;

            // Initialize storage for axes and buttons
            this.AxisValues = new float[AxisCount];
            this.ButtonStates = new bool[ButtonCount];

            // Reading is enabled only after the value arrays exist, because the Update that
            // follows writes into them.
            this.InputMap.EnableReading();
            // One poll here fills the arrays before the first frame, so the first read never sees
            // only default values.
            this.Update();
        }

        // Method copies the state values from another joystick object of the same type (required)

        public void CopyFrom(JoystickDevice other)
        {
            // A null source leaves this device unchanged.
            if (other == null) return;
            this.SortOrder = other.SortOrder;
            this.rewiredIdValue = other.rewiredIdValue;
            // Only the overlap of the two arrays is copied, so devices with different sizes never
            // overrun; any extra slots keep their old values.
            for (int i = 0; i < MathTools.Min(this.AxisValues.Length, other.AxisValues.Length); i++)
            {
                this.AxisValues[i] = other.AxisValues[i];
            }
            for (int i = 0; i < MathTools.Min(this.ButtonStates.Length, other.ButtonStates.Length); i++)
            {
                this.ButtonStates[i] = other.ButtonStates[i];
            }
            this.inputChanged = other.inputChanged;
            this.InputMap.CopyFrom(other.InputMap);
        }

        // Method updates the joystick every frame (required)

        [CustomObfuscation(rename = false)]
        public void Update()
        {
            // The device must be polled before the values and report are read, or this frame would
            // use the state from last frame.
            this.InputMap.RunThreadUpdate(); // poll the joystick and get the state data
            var buttonValues = this.InputMap.ButtonEffectiveValues;
            var reportValues = this.InputMap.ActiveReportView.HatValues;
            ReadAxes(buttonValues, reportValues); // do axes
            ReadButtons(buttonValues, reportValues); // do buttons
            // Per-frame button flags are cleared only after axes and buttons have been read, since
            // both reads depend on them.
            this.InputMap.ClearButtonFrameFlags(); // clear the per-frame button flags
        }

        // Method writes the joystick data values to a ControllerDataUpdater (required)

        [CustomObfuscation(rename = false)]
        public void FillData(ControllerDataUpdater dataUpdater)
        {
            // The updater must have exactly as many axis and button slots as this device, or the
            // copy below would put values in the wrong slots.
            if (this.AxisCount != dataUpdater.axisCount || this.ButtonCount != dataUpdater.buttonCount) throw new Exception("This controller signature does not match the data object!");

            for (int i = 0; i < this.AxisCount; i++)
            {
                dataUpdater.axisValues[i] = this.AxisValues[i];
            }
            for (int i = 0; i < this.ButtonCount; i++)
            {
                dataUpdater.buttonValues[i] = this.ButtonStates[i];
            }
            // The flag is only ever raised here, never lowered, so the updater keeps reporting
            // input once any has been seen.
            if (this.inputChanged && !dataUpdater.hasReceivedInput) dataUpdater.hasReceivedInput = true;
        }

        // Method returns how closely this joystick matches another: 2 for the same device, 1 for the same hardware, 0 for no match

        public int MatchLevel(JoystickDevice comparerJoystick)
        {
            // A shared Rewired id outranks every other check, even when the axis, button and hat
            // counts differ.
            if (comparerJoystick.rewiredIdValue == this.rewiredIdValue) return 2;
            // Any difference in raw axis, button or hat counts means no match, even when the
            // instance GUID is the same.
            if (this.HardwareAxisCount != comparerJoystick.HardwareAxisCount || this.ButtonCount2 != comparerJoystick.ButtonCount2 || this.HardwareHatCount != comparerJoystick.HardwareHatCount) return 0;
            // A matching instance GUID counts as the same device, just like a matching Rewired id.
            if (comparerJoystick.instanceGuid == this.instanceGuid) return 2;
            // A matching hash only shows the same model, not the same unit.
            if (comparerJoystick.persistentHash == this.persistentHash) return 1;
            return 0;
        }

        // Method gets the public data from this class instance to a BridgedControllerHWInfo to be sent over the Bridge - System.Platform internal use only (required)

        private BridgedControllerHWInfo CreateHardwareInfo()
        {
            var info = new BridgedControllerHWInfo();
            this.FillHardwareInfo(info);
            return info;
        }

        // Method gets the public data from this class instance to a BridgedControllerInfo to be sent over the Bridge - USER use only (required)

        [CustomObfuscation(rename = false)]
        public BridgedController ToBridgedController()
        {
            var info = new BridgedController();
            this.FillControllerInfo(info);
            return info;
        }

        // Method returns a ControllerDisconnectedEventArgs generated using the Id of this controller

        [CustomObfuscation(rename = false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs()
        {
            return new ControllerDisconnectedEventArgs(this.rewiredIdValue);
        }

        // Method is called to check if this joystick can still be polled and returns false if it has been disconnected or otherwise cannot be polled anymore (required)

        public bool TryStartHandle()
        {
            // Any exception from the source call is taken to mean the device can no longer be
            // polled.
            try
            {
                this.InputMap.Source.DaDKJurArlrremAfgtJDcXRrDlf();
                return true;
            }
            catch { return false; }
        }

        // Method stops the source device, ignoring any errors (required)

        public void SafeStopHandle()
        {
            try
            {
                if (this.InputMap.Source != null) this.InputMap.Source.uxIZRPndnoJJlUQgxBmvgqSrjTL();
            } 
            catch { }
        }

        // Method releases the source device, ignoring any errors (required)

        public void ReleaseHandle()
        {
            try
            {
                if (this.InputMap.Source != null) this.InputMap.Source.tRcSvVOwAJDboVEncZtOLQCiBYV();
            }
            catch { }
        }

        [CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex) { }

        [CustomObfuscation(rename = false)]
        public void StopVibration() { }

        private void ReadAxes(bool[] buttonValues, int[] reportValues) // method to update axes from device state and make them available via this class for efficiency
        {

            // Get the axis mappings from the joystick map
            if (this.AxisCount <= 0) return;
            var platform = this.HardwareMap.map.platform;
            Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base.Axis[] mapRawInputAxes = null;
            Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base.Axis[] mapDirectInputAxes = null;
            // Platforms other than RawInput and DirectInput read no axes, so the values stay as
            // they were.
            if (platform == InputPlatform.RawInput)
            {
                var map = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)this.HardwareMap.map;
                mapRawInputAxes = map.Axes_orig;
                // A map without axis entries leaves every axis at its earlier value.
                if (mapRawInputAxes == null) return;
                for (int i = 0; i < mapRawInputAxes.Length; i++)
                {
                    ReadAxis(mapRawInputAxes[i], i, buttonValues, reportValues);
                }
            }
            else if (platform == InputPlatform.DirectInput)
            {
                var map = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)this.HardwareMap.map;
                mapDirectInputAxes = map.Axes_orig;
                if (mapDirectInputAxes == null) return;
                for (int i = 0; i < mapDirectInputAxes.Length; i++)
                {
                    ReadAxis(mapDirectInputAxes[i], i, buttonValues, reportValues);
                }
            }
        }

        private void ReadButtons(bool[] buttonValues, int[] reportValues) // method to update buttons from device state and make them available via this class for efficiency
        {

            // Get the button mappings from the joystick map
            if (this.ButtonCount <= 0) return;
            var platform = this.HardwareMap.map.platform;
            Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base.Button[] mapRawInputButtons = null;
            Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base.Button[] mapDirectInputButtons = null;
            // As with axes, other platforms leave the button states untouched.
            if (platform == InputPlatform.RawInput)
            {
                var map = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)this.HardwareMap.map;
                mapRawInputButtons = map.Buttons_orig;
                if (mapRawInputButtons == null) return;
                for (int i = 0; i < mapRawInputButtons.Length; i++)
                {
                    ReadButton(mapRawInputButtons[i], i, buttonValues, reportValues);
                }
            }
            else if (platform == InputPlatform.DirectInput)
            {
                var map = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)this.HardwareMap.map;
                mapDirectInputButtons = map.Buttons_orig;
                if (mapDirectInputButtons == null) return;
                for (int i = 0; i < mapDirectInputButtons.Length; i++)
                {
                    ReadButton(mapDirectInputButtons[i], i, buttonValues, reportValues);
                }
            }
        }

        private void ReadAxis(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base axisMap, int i, bool[] buttonValues, int[] reportValues)
        {
            // A map entry past the device's axis count throws instead of writing past the end of
            // the array.
            if (i >= this.AxisCount) throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
            this.AxisValues[i] = ReadHardwareAxis(axisMap, buttonValues, reportValues);
            // Input counts as changed once any axis reads non-zero, and the flag stays set.
            if (!this.inputChanged && this.AxisValues[i] != 0f) this.inputChanged = true;
        }

        private void ReadButton(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base buttonMap, int i, bool[] buttonValues, int[] reportValues)
        {
            // Same guard as for axes, so the map can't index past the button array.
            if (i >= this.ButtonCount) throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            this.ButtonStates[i] = IsHardwareButtonPressed(buttonMap, buttonValues, reportValues);
            if (!this.inputChanged && this.ButtonStates[i]) this.inputChanged = true;
        }
    }

    // Input manager implementation

    private void RaiseConnectionEvent(JoystickDevice joystick, bool connected) {
        if (connected) {
            // An event without subscribers is skipped without error.
            if (this._DeviceConnectedEvent != null) this._DeviceConnectedEvent(joystick.ToBridgedController());
        }
        else {
            if (this._DeviceDisconnectedEvent != null) this._DeviceDisconnectedEvent(joystick.ToControllerDisconnectedEventArgs());
        }
    }

    private bool HasDeviceChanged()
    {

        // Check for added or removed controllers
        int count = this.directInput.GetDeviceCount(DeviceClass.GameControl, ConnectionMode.AttachedOnly);
        // A change in the attached device count is stored so the same change is reported only
        // once.
        if (this.deviceCount2 != count)
        {
            this.deviceCount2 = count;
            return true;
        }
        // When the count is unchanged, the change detector is asked only once devices have been
        // added.
        if (this.addedCount > 0 && this.deviceChangeDetector.HasChanged()) return true;
        return false;
    }

    private void DisposeRemovedJoysticks(List<JoystickDevice> currentJoysticks, List<JoystickDevice> previousJoysticks)
    {
        if (previousJoysticks == null) return;
        for (int i = 0; i < previousJoysticks.Count; i++)
        {
            // A device is disposed only when it is absent from the current list; a null current
            // list means every earlier device is disposed.
            if(previousJoysticks[i] == null || currentJoysticks != null && currentJoysticks.Contains(previousJoysticks[i])) continue;
            previousJoysticks[i].Dispose3();
        }
    }

    /// <summary>
    /// Calls to this method are removed at compile time unless DEBUGTHIS is defined.
    /// </summary>
    [System.Diagnostics.ConditionalAttribute("DEBUGTHIS")]
    private void LogDebugMessage(String message)
    {
        Rewired.Logger.Log(message);
    }

    private List<DeviceInfo> GetJoystickInfos()
    {
        return BuildJoystickInfos();
    }
}
