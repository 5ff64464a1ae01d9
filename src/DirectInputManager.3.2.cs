/*
 * Bridges DirectInput gamepads into Rewired controllers and raises connect and disconnect events.
 * The manager notices when the gamepad count changes and releases devices that are missing from a
 * newer device list. Each JoystickDevice wraps a ButtonStateTracker. Initialize2 derives its
 * counts and stable guid, loads the hardware map, sizes the value arrays, enables the tracker and
 * runs a first Update. Each Update refreshes the tracker, turns raw state into AxisValues and
 * ButtonValues through the map's axis and button lists, then ends the tracker frame. FillData
 * copies those arrays into a ControllerDataUpdater whose counts must match, and CopyFrom carries
 * ids, values and tracker state over from an older instance.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Interfaces;
using Rewired.Utils;
using Guid = System.Guid;
using Platform_DirectInput_Base = Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base;
using Platform_RawInput_Base = Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base;
using Platform_RawOrDirectInput = Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput;

internal partial class DirectInputManager : Rewired.PlatformInputManager, IDirectInputPlatform {

    #region Private Functions

    /// <summary>
    /// A connect event carries a BridgedController built from the device, while a disconnect event
    /// carries only its rewired id. With no handler attached, nothing happens.
    /// </summary>
    private void RaiseConnectionEvent(JoystickDevice device, bool connected) {
        if (connected) {
            if (_DeviceConnectedEvent != null) {
                _DeviceConnectedEvent.Invoke(device.ToBridgedController());
            }
        } else {
            if (_DeviceDisconnectedEvent != null) {
                _DeviceDisconnectedEvent.Invoke(device.ToControllerDisconnectedEventArgs());
            }
        }
    }

    /// <summary>
    /// If directInput reports a different gamepad count than the cached deviceCount2, the cache is
    /// updated and true is returned, so a drop from 2 to 1 reports true once and false on the next
    /// call. With an unchanged count, the result is still true when at least one disconnect has
    /// been counted and idAllocator reports a change.
    /// </summary>
    private bool HasDeviceCountChanged() {
        int numDevices = directInput.GetDeviceCount(InputFlags2.Gamepad, ShowFlags.Normal);

        if (deviceCount2 != numDevices) {
            deviceCount2 = numDevices;
            return true;
        }
        if (disconnectCount > 0 && idAllocator.HasChanged()) return true;
        return false;
    }

    /// <summary>
    /// A null lastFrame releases nothing. A null thisFrame releases every non-null device in
    /// lastFrame. Membership is tested with List.Contains, so it depends on how JoystickDevice
    /// compares for equality.
    /// </summary>
    private void SyncControllerList(List<JoystickDevice> thisFrame, List<JoystickDevice> lastFrame) {
        if (lastFrame == null) return;

        // Release whatever devices from the previous list are no longer present
        for (int i = 0; i < lastFrame.Count; i++) {
            if (lastFrame[i] == null) continue;
            if (thisFrame != null && thisFrame.Contains(lastFrame[i])) continue;
            lastFrame[i].ReleaseResources();
        }
    }

    /// <summary>
    /// Because of ConditionalAttribute, calls to DebugLog and the evaluation of their arguments are
    /// removed unless DEBUGTHIS is defined.
    /// </summary>
    [System.Diagnostics.ConditionalAttribute("DEBUGTHIS")]
    private void DebugLog(string message) {
        Rewired.Logger.Log(message);
    }

    private List<ControllerInfo> GetControllerList() {
        return BuildDeviceList();
    }

    #endregion

    private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic {

        /// <summary>
        /// Backing field for rewiredId, and SortOrder backs inputManagerId; the constructor sets
        /// both to -1.
        /// </summary>
        private int rewiredControllerId;
        private int SortOrder;
        public Guid ControllerTypeGuid;
        public string ProductName;
        public readonly ButtonStateTracker ButtonTracker;
        public DeviceInstance HardwareInfo;
        public DirectInputManager.DeviceKind DeviceKind;
        public string AlternateName;
        public string HardwareName;
        public int Priority;
        public Guid DeviceInstanceGuid;
        public Guid PidVidGuid;
        public Guid StableGuid;
        public int DeviceIndex;
        public bool IsBluetoothDevice;
        public string BluetoothName;
        public string DefinitionTag;
        public int AxisCount;
        public int ButtonCount;
        public int BaseAxisCount;
        public int BaseButtonCount;
        public int HatCount;
        public bool IsVirtual;
        private float[] AxisValues;
        private bool[] ButtonValues;
        private HardwareJoystickMap_InputManager HardwareMap;
        private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> HardwareMapFactory;
        private bool HasUnknownHats;
        private bool hasReceivedInput;
        private bool IsDisposed;

        /// <summary>
        /// The -1 ids mark the device as not yet assigned. systemId reports such a device as null,
        /// and EqualsType treats two unassigned devices as the same id.
        /// </summary>
        public JoystickDevice(ButtonStateTracker sourceJoystick, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager) {
            this.ButtonTracker = sourceJoystick;
            this.HardwareMapFactory = getHardwareJoystickMap_InputManager;
            this.inputManagerId = -1;
            this.rewiredId = -1;
        }

        [Rewired.CustomObfuscation(rename = false)]
        public int rewiredId {
            get { return rewiredControllerId; }
            set { rewiredControllerId = value; }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public int inputManagerId {
            get { return SortOrder; }
            set { SortOrder = value; }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public string name {
            get {
                // ProductName comes from the hardware map in Initialize2. If the map only gives
                // "Unknown Controller", the non-empty Bluetooth name is used for Bluetooth
                // devices, and HardwareName otherwise.
                if (this.ProductName != "Unknown Controller") {
                    return ProductName;
                }

                if (IsBluetoothDevice && !string.IsNullOrEmpty(BluetoothName)) {
                    return BluetoothName;
                } else {
                    return this.HardwareName;
                }
            }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public long? systemId {
            get {
                // Any negative inputManagerId, including the initial -1, yields null instead of a
                // number.
                if(inputManagerId < 0) return null;
                return (long)inputManagerId;
            }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public int unityId {
            get { return 0; }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public Rewired.Controller.Extension extension { get { return null; } } // No extension available

#region Properties

        [Rewired.CustomObfuscation(rename = false)]
        public System.Guid instanceGuid { get { return DeviceInstanceGuid; } }
        /// <summary>
        /// This returns the per-instance guid, not StableGuid, so it is exactly as persistent as
        /// DeviceInstanceGuid.
        /// </summary>
        [Rewired.CustomObfuscation(rename = false)]
        public System.Guid persistentGuid { get { return instanceGuid; } }

#endregion

#region Functions

        /// <summary>
        /// Vibration is a no-op for these devices, and StopVibration below does nothing either.
        /// </summary>
        [Rewired.CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex) { }
        [Rewired.CustomObfuscation(rename = false)]
        public void StopVibration() { }

#endregion

#region Public Functions

        /// <summary>
        /// HardwareName, PidVidGuid, BaseAxisCount, BaseButtonCount and HatCount must be set before
        /// this runs. StableGuid is an SHA1-based guid of HardwareName concatenated with
        /// PidVidGuid's string form.
        /// </summary>
        public void Initialize2() {

            StableGuid = MiscTools.CreateGuidHashSHA1(HardwareName + PidVidGuid);

            // Get axis count
            AxisCount = BaseAxisCount;

            // Get button count, each hat adds 8 buttons
            ButtonCount = BaseButtonCount + HatCount * 8;

            // HardwareMap is read on the next lines, so this call must come first. The button
            // count above already includes the hats: for example, 12 base buttons and 1 hat give
            // 20 buttons.
            LoadHardwareMap();
            ControllerTypeGuid = HardwareMap.hardwareMapIdentifier.guid;
            ProductName = HardwareMap.controllerName;
            // An empty map identifier guid marks the hats as unknown.
            HasUnknownHats = ControllerTypeGuid == Guid.Empty;

            // Create the arrays
            AxisValues = new float[AxisCount];
            // Both arrays must exist before the Update call below, which writes into them by
            // index.
            ButtonValues = new bool[ButtonCount];

            // The tracker is enabled before the first Update so the initial values come from live
            // state.
            ButtonTracker.Enable();
            Update();
        }

        /// <summary>
        /// Only the overlapping prefix of each array is copied. With 20 buttons here and 16 in the
        /// old device, buttons 0 to 15 are copied and 16 to 19 keep their current values. Both
        /// devices must already have been through Initialize2 so the arrays exist. A null source
        /// changes nothing.
        /// </summary>
        public void CopyFrom(JoystickDevice joystickInfo) {
            if (joystickInfo == null) return;
            SortOrder = joystickInfo.SortOrder;
            rewiredControllerId = joystickInfo.rewiredControllerId;

            for (int i = 0; i < Utils.MathTools.Min(ButtonValues.Length, joystickInfo.ButtonValues.Length); i++) {
                ButtonValues[i] = joystickInfo.ButtonValues[i];
            }
            for (int i = 0; i < Utils.MathTools.Min(AxisValues.Length, joystickInfo.AxisValues.Length); i++) {
                AxisValues[i] = joystickInfo.AxisValues[i];
            }
            hasReceivedInput = joystickInfo.hasReceivedInput;
            ButtonTracker.Import(joystickInfo.ButtonTracker);
        }

        // Updates the source joystick's data and then applies it to this joystick
        [Rewired.CustomObfuscation(rename = false)]
        public void Update() {
            // The order matters: the tracker is refreshed first, its arrays are read directly, and
            // EndFrame runs only after both helpers have consumed them.
            ButtonTracker.Update2();

            // directly access internal data members
            bool[] sourceButtonArr = ButtonTracker.EffectiveButtonStates;
            // ButtonBits is passed to both helpers as the direction-pad values.
            int[] sourceDirectionPadValues = ButtonTracker.SnapshotBuffer.ButtonBits;

            UpdateAxes(sourceButtonArr, sourceDirectionPadValues);
            UpdateButtons(sourceButtonArr, sourceDirectionPadValues);

            ButtonTracker.EndFrame();
        }

        [Rewired.CustomObfuscation(rename = false)]
        public void FillData(ControllerDataUpdater dataUpdater) {
            // The check runs before any copying, so a mismatched updater is never partly written.
            if (AxisCount != dataUpdater.axisCount || ButtonCount != dataUpdater.buttonCount) {
                throw new System.Exception("This controller signature does not match the data object!");
            }

            for (int i = 0; i < AxisCount; i++) {
                dataUpdater.axisValues[i] = AxisValues[i];
            }
            for (int i = 0; i < ButtonCount; i++) {
                dataUpdater.buttonValues[i] = ButtonValues[i];
            }

            // If not present, set present to on.
            if (hasReceivedInput && dataUpdater.hasReceivedInput == false) {
                dataUpdater.hasReceivedInput = true;
            }
        }

        /// <summary>
        /// Returns 2 for a strong match, 1 for a match by StableGuid only, and 0 otherwise. The
        /// rewired id is compared before the counts, so equal ids give 2 even when the counts
        /// differ. The instance guid and StableGuid matches count only when the base axis, base
        /// button and hat counts are equal.
        /// </summary>
        public int EqualsType(JoystickDevice other) {
            // Check rewiredControllerId (should be unique)
            if (other.rewiredControllerId == rewiredControllerId) return 2;

            // Check that all counts are the same
            if (BaseAxisCount != other.BaseAxisCount) return 0; // Axis count does not match.
            if (BaseButtonCount != other.BaseButtonCount) return 0; // Button count does not match.
            if (HatCount != other.HatCount) return 0; // POV count does not match.

            // Check that the instance guids match
            if (other.instanceGuid == instanceGuid) return 2;

            // Check that the unique persistent guids match
            if (other.StableGuid == StableGuid) return 1;

            return 0; // Didn't pass tests
        }

        private BridgedControllerHWInfo CreateHardwareInfo() {
            BridgedControllerHWInfo result = new BridgedControllerHWInfo();
            FillHardwareInfo(result);
            return result;
        }

        [Rewired.CustomObfuscation(rename = false)]
        public BridgedController ToBridgedController() {
            BridgedController bridge = new BridgedController();
            FillControllerInfo(bridge);
            return bridge;
        }

        [Rewired.CustomObfuscation(rename = false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() {
            return new ControllerDisconnectedEventArgs(rewiredControllerId);
        }

        /// <summary>
        /// The source is acquired; any exception is swallowed and reported as false.
        /// </summary>
        public bool TryStart() {
            try {
                ButtonTracker.Source.Acquire();
                return true;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// A null source is skipped and any exception from Release is swallowed, so this can be
        /// called on a device that is already gone.
        /// </summary>
        public void Release() {
            try {
                if (ButtonTracker.Source != null) {
                    ButtonTracker.Source.Release();
                }
            } catch {
            }
        }

        /// <summary>
        /// Polls the source with the same null check and exception swallowing as Release.
        /// </summary>
        public void Pump() {
            try {
                if (ButtonTracker.Source != null) {
                    ButtonTracker.Source.Pump();
                }
            } catch {
            }
        }

#endregion

#region Private Functions

        /// <summary>
        /// The axis list is chosen by the map's platform. Any platform other than RawInput or
        /// DirectInput, or a null list, leaves AxisValues unchanged. Each map entry's position
        /// becomes its slot in AxisValues, so the map order defines the axis order.
        /// </summary>
        private void UpdateAxes(bool[] sourceButtonArr, int[] sourceDirectionPadValues) {
            if(AxisCount <= 0) return;

            Platform_DirectInput_Base.Axis[] axesArr_di = default(Platform_DirectInput_Base.Axis[]);
            Platform_RawInput_Base.Axis[] axesArr_raw = default(Platform_RawInput_Base.Axis[]);

            InputPlatform platform = HardwareMap.map.platform;

            if (platform == InputPlatform.RawInput) {
                axesArr_raw = ((Platform_RawInput_Base)HardwareMap.map).Axes_orig;
            } else if (platform == InputPlatform.DirectInput) {
                axesArr_di = ((Platform_DirectInput_Base)HardwareMap.map).Axes_orig;
            }

            if (axesArr_raw != null) {
                for (int i = 0; i < axesArr_raw.Length; i++) {
                    UpdateAxis(axesArr_raw[i], i, sourceButtonArr, sourceDirectionPadValues);
                }
            } else if (axesArr_di != null) {
                for (int i = 0; i < axesArr_di.Length; i++) {
                    UpdateAxis(axesArr_di[i], i, sourceButtonArr, sourceDirectionPadValues);
                }
            }
        }

        /// <summary>
        /// Mirrors UpdateAxes: the platform picks the map's button list, and each entry's position
        /// is its slot in ButtonValues. Other platforms leave the buttons unchanged.
        /// </summary>
        private void UpdateButtons(bool[] sourceButtonArr, int[] sourceDirectionPadValues) {
            if(ButtonCount <= 0) return;

            Platform_RawInput_Base.Button[] buttonsArr_raw = default(Platform_RawInput_Base.Button[]);
            Platform_DirectInput_Base.Button[] buttonsArr_di = default(Platform_DirectInput_Base.Button[]);

            InputPlatform platform = HardwareMap.map.platform;

            if (platform == InputPlatform.RawInput) {
                Platform_RawInput_Base map = (Platform_RawInput_Base)HardwareMap.map;
                buttonsArr_raw = map.Buttons_orig;
                if (buttonsArr_raw != null) {
                    for (int i = 0; i < buttonsArr_raw.Length; i++) {
                        UpdateButton(buttonsArr_raw[i], i, sourceButtonArr, sourceDirectionPadValues);
                    }
                }
            } else if (platform == InputPlatform.DirectInput) {
                Platform_DirectInput_Base map = (Platform_DirectInput_Base)HardwareMap.map;
                buttonsArr_di = map.Buttons_orig;
                if (buttonsArr_di != null) {
                    for (int i = 0; i < buttonsArr_di.Length; i++) {
                        UpdateButton(buttonsArr_di[i], i, sourceButtonArr, sourceDirectionPadValues);
                    }
                }
            }
        }

        /// <summary>
        /// Throws when the map lists more axes than AxisCount. When it lists fewer, the trailing
        /// slots keep their previous values, which start at 0.
        /// </summary>
        private void UpdateAxis(Platform_RawOrDirectInput.Axis_Base axisObj, int i, bool[] sourceButtonArr, int[] sourceDirectionPadValues) {

            // Check bounds
            if (i >= AxisCount) throw new System.Exception("Number of axes in hardware map does not match number of axes found in controller!");

            // Get source value
            AxisValues[i] = ReadAxisValue(axisObj, sourceButtonArr, sourceDirectionPadValues);

            // If not present, set present to true
            if (hasReceivedInput == false) {
                // The first non-zero axis reading marks the device as having received input.
                if (AxisValues[i] != 0.0f) hasReceivedInput = true;
            }
        }

        /// <summary>
        /// Throws when the map lists more buttons than ButtonCount, which includes the 8 buttons
        /// added per hat.
        /// </summary>
        private void UpdateButton(Platform_RawOrDirectInput.Button_Base buttonObj, int i, bool[] sourceButtonArr, int[] sourceDirectionPadValues) {

            // Check bounds
            if (i >= ButtonCount) throw new System.Exception("Number of buttons in hardware map does not match number of buttons found in controller!");

            // Get source value
            ButtonValues[i] = IsButtonPressed(buttonObj, sourceButtonArr, sourceDirectionPadValues);

            // If not present, set present to on.
            if (hasReceivedInput == false) {
                // The first pressed button marks the device as having received input.
                if (ButtonValues[i]) hasReceivedInput = true;
            }
        }

#endregion

    }
}
