/*
 * Tracks attached DirectInput game controllers and wraps each one as a JoystickDevice.
 * HasDeviceChanges compares the attached-device count with a cached count and, while
 * newJoystickCount is positive, also asks the hotplug monitor. DisposeRemovedJoysticks disposes
 * devices that are in the previous list but not in the current one, and RaiseDeviceEvent forwards
 * connect and disconnect notifications. Each JoystickDevice wraps a HidReportDecoder (Owner). On
 * every Update it pulls the decoded button states and masks from Owner and maps them through its
 * hardware map's axis and button descriptors into its own value arrays, which FillData then copies
 * to a matching ControllerDataUpdater.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Rewired;
using Rewired.Libraries.SharpDX.DirectInput;
using Rewired.Data.Mapping;
using Rewired.Utils;
using Rewired.Interfaces;

internal partial class DirectInputManager : Rewired.PlatformInputManager, IJoystickInputManager
{
    /// <summary>
    /// Gates the hotplug monitor in HasDeviceChanges: the monitor is asked only while this is
    /// greater than zero.
    /// </summary>
    private int newJoystickCount;
    private HotplugMonitor hotplugMonitor;
    /// <summary>
    /// Last attached game-controller count seen by HasDeviceChanges; it is overwritten only when a
    /// new count differs.
    /// </summary>
    private int deviceCount2;
    private DirectInput directInput;

    /// <summary>
    /// A connection sends a BridgedController built from the joystick, and a disconnection sends
    /// event args carrying only its rewired id; either event is skipped when it has no handler.
    /// </summary>
    private void RaiseDeviceEvent(JoystickDevice joystick, bool connected)
    {
        if (connected)
        {
            if (_DeviceConnectedEvent != null) _DeviceConnectedEvent(joystick.ToBridgedController());
            return;
        }
        if (_DeviceDisconnectedEvent != null) _DeviceDisconnectedEvent(joystick.ToControllerDisconnectedEventArgs());
    }

    /// <summary>
    /// Example: the cached count is 2 and 3 are attached, so 3 is stored and the method returns
    /// true; the next call with 3 attached falls through to the hotplug check.
    /// </summary>
    private bool HasDeviceChanges()
    {
        int count = directInput.GetDeviceCount(DeviceClass.GameController, DeviceEnumFlags.AttachedOnly);
        if (deviceCount2 != count)
        {
            deviceCount2 = count;
            return true;
        }
        // When the count changed, the method has already returned, so the monitor is not queried
        // on that call.
        if (newJoystickCount > 0 && hotplugMonitor.HasStateChanged()) return true;
        return false;
    }

    /// <summary>
    /// A null previous list does nothing, and a null current list disposes every non-null previous
    /// entry; membership uses List.Contains, so it follows JoystickDevice's Equals.
    /// </summary>
    private void DisposeRemovedJoysticks(List<JoystickDevice> currentJoysticks, List<JoystickDevice> previousJoysticks)
    {
        if (previousJoysticks == null) return;
        for (int i = 0; i < previousJoysticks.Count; i++)
        {
            if (previousJoysticks[i] == null) continue;
            if (currentJoysticks == null || !currentJoysticks.Contains(previousJoysticks[i])) previousJoysticks[i].Dispose5();
        }
    }

    /// <summary>
    /// Because of Conditional, calls to this method, including evaluation of their arguments, are
    /// removed unless the DEBUGTHIS symbol is defined.
    /// </summary>
    [Conditional("DEBUGTHIS")]
    private void LogDebug(string message)
    {
        Logger.Log(message);
    }

    private List<DeviceInfo> GetConnectedJoystickInfos()
    {
        return BuildJoystickList();
    }

    private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic
    {
        /// <summary>
        /// -1 means no id has been assigned; systemId reports null while inputManagerIdValue is
        /// negative.
        /// </summary>
        private int rewiredIdValue = -1;
        private int inputManagerIdValue = -1;
        public Guid HardwareGuid;
        public string controllerName;
        public readonly HidReportDecoder Owner;
        public global::DeviceInfo capabilities;
        public ConnectionKind stateBuffer;
        public string devicePath;
        public string fallbackName;
        public int productId;
        public Guid instanceGuidValue;
        public Guid baseGuid;
        public Guid nameHashGuid;
        public int slotIndex;
        public bool useAlternateName;
        public string alternateName;
        public string serialNumber;
        public int axisCount;
        public int buttonCount;
        public int baseAxisCount;
        public int ButtonCount;
        public int HatCount;
        public bool isVirtual;
        private float[] axisValues;
        private bool[] buttonValues;
        private HardwareJoystickMap_InputManager hardwareJoystickMap;
        private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareMapFactory;
        private bool hasNoHardwareGuid;
        private bool hasReceivedInput;
        private bool isInitialized;

        #region IInputManagerJoystickPublic Properties
        [CustomObfuscation(rename = false)]
        public int rewiredId { get { return rewiredIdValue; } set { rewiredIdValue = value; } }
        [CustomObfuscation(rename = false)]
        public int inputManagerId { get { return inputManagerIdValue; } set { inputManagerIdValue = value; } }
        [CustomObfuscation(rename = false)]
        public string name { get { if (controllerName != "Unknown Controller") return controllerName; if (useAlternateName && !String.IsNullOrEmpty(alternateName)) return alternateName; return fallbackName; } }
        [CustomObfuscation(rename = false)]
        public long? systemId { get { if (inputManagerIdValue < 0) return null; return inputManagerIdValue; } }
        [CustomObfuscation(rename = false)]
        public int unityId { get { return 0; } }
        [CustomObfuscation(rename = false)]
        public Rewired.Controller.Extension extension { get { return null; } }
        [CustomObfuscation(rename = false)]
        public Guid instanceGuid { get { return instanceGuidValue; } }
        /// <summary>
        /// The persistent id is the same value as the instance guid.
        /// </summary>
        [CustomObfuscation(rename = false)]
        public Guid persistentGuid { get { return instanceGuid; } }
        #endregion IInputManagerJoystickPublic Properties

        #region IInputManagerJoystickPublic Methods

        /// <summary>
        /// Vibration is accepted but has no effect for these devices.
        /// </summary>
        [CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex) { }
        [CustomObfuscation(rename = false)]
        public void StopVibration() { }

        #endregion IInputManagerJoystickPublic Methods

        /// <summary>
        /// Initialize2 reads fallbackName, baseGuid and the base axis, button and hat counts, so
        /// these must be set on the new object before it is called.
        /// </summary>
        public JoystickDevice(HidReportDecoder sourceJoystick, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager)
        {
            Owner = sourceJoystick;
            hardwareMapFactory = getHardwareJoystickMap_InputManager;
        }

        public void Initialize2()
        {
            // Combines fallbackName with baseGuid's string form; CompareIdentity treats a match on
            // this hash as a weaker identity than a matching instance guid.
            nameHashGuid = MiscTools.CreateGuidHashSHA1(fallbackName + baseGuid);
            axisCount = baseAxisCount;
            // Each hat adds eight buttons: 12 buttons and 1 hat give 20.
            buttonCount = ButtonCount + HatCount * 8;
            LoadDefaultHardwareMap();
            // This reads hardwareJoystickMap, so LoadDefaultHardwareMap must set that field before
            // this line.
            HardwareGuid = hardwareJoystickMap.hardwareMapIdentifier.guid;
            controllerName = hardwareJoystickMap.controllerName;
            hasNoHardwareGuid = HardwareGuid == Guid.Empty;
            // The arrays are sized from the final counts and must exist before Update runs, which
            // also needs Owner enabled.
            axisValues = new float[axisCount];
            buttonValues = new bool[buttonCount];
            Owner.Enable();
            Update();
        }

        /// <summary>
        /// Only the overlapping part of the arrays is copied: with 6 axes here and 4 in other, axes
        /// 0 to 3 are copied and 4 to 5 keep their values. Both devices must already be initialized
        /// so that their arrays exist.
        /// </summary>
        public void CopyFrom(JoystickDevice other)
        {
            if (other == null) return;
            inputManagerIdValue = other.inputManagerIdValue;
            rewiredIdValue = other.rewiredIdValue;
            for (int i = 0; i < MathTools.Min(axisValues.Length, other.axisValues.Length); i++)
            {
                axisValues[i] = other.axisValues[i];
            }
            for (int i = 0; i < MathTools.Min(buttonValues.Length, other.buttonValues.Length); i++)
            {
                buttonValues[i] = other.buttonValues[i];
            }
            hasReceivedInput = other.hasReceivedInput;
            Owner.CopyFrom(other.Owner);
        }

        [CustomObfuscation(rename = false)]
        public void Update()
        {
            // The decoder is advanced before its states are read, and its frame flags are cleared
            // only after axes and buttons have both consumed them.
            Owner.ApplyUpdateLoop();
            bool[] buttonStates = Owner.ButtonValues;
            int[] buttonMasks = Owner.ButtonEvents.ButtonMasks;
            ReadAxes(buttonStates, buttonMasks);
            ReadButtons(buttonStates, buttonMasks);
            Owner.ResetFrameFlags();
        }

        [CustomObfuscation(rename = false)]
        public void FillData(ControllerDataUpdater dataUpdater)
        {
            // The counts must match the updater exactly; any mismatch throws before anything is
            // written.
            if (axisCount != dataUpdater.axisCount || buttonCount != dataUpdater.buttonCount) throw new Exception("This controller signature does not match the data object!");
            for (int i = 0; i < axisCount; i++)
            {
                dataUpdater.axisValues[i] = axisValues[i];
            }
            for (int i = 0; i < buttonCount; i++)
            {
                dataUpdater.buttonValues[i] = buttonValues[i];
            }
            // This only sets the updater's flag, never clears it.
            if (hasReceivedInput && !dataUpdater.hasReceivedInput) dataUpdater.hasReceivedInput = true;
        }

        /// <summary>
        /// Returns 2 for a strong match, 1 for a name-hash match and 0 for none. An equal rewired
        /// id returns 2 before the shape is checked; otherwise the axis, button and hat counts must
        /// all be equal. Example: equal counts, different instance guids, but the same fallbackName
        /// and baseGuid give 1.
        /// </summary>
        public int CompareIdentity(JoystickDevice other)
        {
            if (other.rewiredIdValue == rewiredIdValue) return 2;
            if (baseAxisCount != other.baseAxisCount) return 0;
            if (ButtonCount != other.ButtonCount) return 0;
            if (HatCount != other.HatCount) return 0;
            if (other.instanceGuid == instanceGuid) return 2;
            if (other.nameHashGuid == nameHashGuid) return 1;
            return 0;
        }

        /// <summary>
        /// Creates a new hardware info and fills it through FillHardwareInfo.
        /// </summary>
        private BridgedControllerHWInfo CreateHardwareInfo()
        {
            BridgedControllerHWInfo bridgedControllerHardwareInfo = new BridgedControllerHWInfo();
            FillHardwareInfo(bridgedControllerHardwareInfo);
            return bridgedControllerHardwareInfo;
        }

        [CustomObfuscation(rename = false)]
        public BridgedController ToBridgedController()
        {
            BridgedController bridgedController = new BridgedController();
            FillControllerInfo(bridgedController);
            return bridgedController;
        }

        [CustomObfuscation(rename = false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs()
        {
            return new ControllerDisconnectedEventArgs(rewiredIdValue);
        }

        /// <summary>
        /// Any exception thrown by Poll is caught and reported as false.
        /// </summary>
        public bool TryPollSource()
        {
            try
            {
                Owner.Source.Poll();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// A null source is skipped, and any exception from Release is swallowed.
        /// </summary>
        public void ReleaseSource()
        {
            try
            {
                if (Owner.Source != null) Owner.Source.Release();
            }
            catch { }
        }

        /// <summary>
        /// A null source is skipped, and any exception from Reset is swallowed.
        /// </summary>
        public void ResetSource()
        {
            try
            {
                if (Owner.Source != null) Owner.Source.Reset();
            }
            catch { }
        }

        /// <summary>
        /// Dispatches on the map's platform; only RawInput and DirectInput are handled, so on other
        /// platforms axisValues keeps its previous contents. The map's descriptor order sets the
        /// slot each value is written to.
        /// </summary>
        private void ReadAxes(bool[] buttonStates, int[] buttonMasks)
        {
            if (axisCount <= 0) return;
            InputPlatform platform = hardwareJoystickMap.map.platform;
            if (platform == InputPlatform.RawInput)
            {
                HardwareJoystickMap.Platform_RawInput_Base mapSpecifics = (HardwareJoystickMap.Platform_RawInput_Base)hardwareJoystickMap.map;
                HardwareJoystickMap.Platform_RawInput_Base.Axis[] axes = mapSpecifics.Axes_orig;
                if (axes == null) return;
                for (int i = 0; i < axes.Length; i++)
                {
                    ReadAxis(axes[i], i, buttonStates, buttonMasks);
                }
            }
            else if (platform == InputPlatform.DirectInput)
            {
                HardwareJoystickMap.Platform_DirectInput_Base mapSpecifics = (HardwareJoystickMap.Platform_DirectInput_Base)hardwareJoystickMap.map;
                HardwareJoystickMap.Platform_DirectInput_Base.Axis[] axes = mapSpecifics.Axes_orig;
                if (axes == null) return;
                for (int i = 0; i < axes.Length; i++)
                {
                    ReadAxis(axes[i], i, buttonStates, buttonMasks);
                }
            }
        }

        /// <summary>
        /// Mirrors ReadAxes for buttons: the platform decides which descriptor array is used, and a
        /// null array leaves buttonValues unchanged.
        /// </summary>
        private void ReadButtons(bool[] buttonStates, int[] buttonMasks)
        {
            if (buttonCount <= 0) return;
            InputPlatform platform = hardwareJoystickMap.map.platform;
            if (platform == InputPlatform.RawInput)
            {
                HardwareJoystickMap.Platform_RawInput_Base mapSpecifics = (HardwareJoystickMap.Platform_RawInput_Base)hardwareJoystickMap.map;
                HardwareJoystickMap.Platform_RawInput_Base.Button[] buttons = mapSpecifics.Buttons_orig;
                if (buttons == null) return;
                for (int i = 0; i < buttons.Length; i++)
                {
                    ReadButton(buttons[i], i, buttonStates, buttonMasks);
                }
            }
            else if (platform == InputPlatform.DirectInput)
            {
                HardwareJoystickMap.Platform_DirectInput_Base mapSpecifics = (HardwareJoystickMap.Platform_DirectInput_Base)hardwareJoystickMap.map;
                HardwareJoystickMap.Platform_DirectInput_Base.Button[] buttons = mapSpecifics.Buttons_orig;
                if (buttons == null) return;
                for (int i = 0; i < buttons.Length; i++)
                {
                    ReadButton(buttons[i], i, buttonStates, buttonMasks);
                }
            }
        }

        /// <summary>
        /// The map may not list more axes than axisCount; an extra axis throws after earlier axes
        /// have already been written this frame.
        /// </summary>
        private void ReadAxis(HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base axis, int index, bool[] buttonStates, int[] buttonMasks)
        {
            if (index >= axisCount) throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
            axisValues[index] = ReadAxisValue(axis, buttonStates, buttonMasks);
            // hasReceivedInput latches true on the first non-zero axis value and is never reset
            // here.
            if (!hasReceivedInput && axisValues[index] != 0.0f) hasReceivedInput = true;
        }

        /// <summary>
        /// The map may not list more buttons than buttonCount (including the eight per hat); an
        /// extra button throws.
        /// </summary>
        private void ReadButton(HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base button, int index, bool[] buttonStates, int[] buttonMasks)
        {
            if (index >= buttonCount) throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            buttonValues[index] = IsButtonPressed(button, buttonStates, buttonMasks);
            // The flag latches on the first pressed button and is never reset here.
            if (!hasReceivedInput && buttonValues[index]) hasReceivedInput = true;
        }
    }
}
