/*
 * Tracks DirectInput joysticks and turns their raw state into axis and button values. The manager
 * detects device changes from the attached-device count or a listener, raises connect and
 * disconnect events, and releases entries that have dropped out of the current list. Each
 * JoystickEntry wraps an input queue handle and resolves a hardware map in Initialize2, which also
 * sizes its value arrays. Each Update then pulls state from the handle, maps it through the
 * hardware map's axis and button definitions, and clears the handle's frame flags. FillData copies
 * the results into an updater whose counts must match.
 */
using System;
using Rewired.Libraries.SharpDX.DirectInput;
using System.Collections.Generic;
using Rewired;
using Rewired.Data;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Controller;
using Rewired.Data.Mapping;
internal partial class DirectInputJoystickManager : PlatformInputManager, IPlatformInputSource
{
    /// <summary>
    /// A connect passes a new bridged controller built from the entry. A disconnect passes event
    /// args carrying only rewiredIdentifier. If the matching event has no subscribers, nothing is
    /// raised.
    /// </summary>
    void NotifyDeviceChange(JoystickEntry device, bool connected)
    {
        if (connected)
        {
            if (_DeviceConnectedEvent != null)
            {
                _DeviceConnectedEvent(device.ToBridgedController());
            }
        }
        else
        {
            if (_DeviceDisconnectedEvent != null)
            {
                _DeviceDisconnectedEvent(device.ToControllerDisconnectedEventArgs());
            }
        }
    }
    /// <summary>
    /// A change in the attached count is stored in deviceCount2 and reported once. For example, if
    /// the stored count is 2 and the current count is 3, this stores 3 and returns true; the next
    /// call that sees 3 falls through to the listener check.
    /// </summary>
    bool HasDeviceChanged()
    {
        int deviceCount = directInput.GetDeviceCount(PlatformConfig.AllDevices, PlatformKind.Attached);
        if (deviceCount2 != deviceCount)
        {
            deviceCount2 = deviceCount;
            return true;
        }
        // The listener is consulted only while connectedCount is above zero, and only when the
        // count itself did not change.
        if (connectedCount > 0 && countListener.HasChanged())
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Releases every non-null previous entry that Contains does not find in the current list. A
    /// null current list releases all of them, and a null previous list does nothing.
    /// </summary>
    void SyncJoysticks(List<JoystickEntry> currentJoysticks, List<JoystickEntry> previousJoysticks)
    {
        if (previousJoysticks == null) return;
        for (int i = 0; i < previousJoysticks.Count; i++)
        {
            JoystickEntry joystick = previousJoysticks[i];
            if (joystick != null)
            {
                if (currentJoysticks == null || currentJoysticks.Contains(joystick) == false)
                {
                    joystick.ReleaseAll();
                }
            }
        }
    }
    // Debug
    [System.Diagnostics.ConditionalAttribute("DEBUGTHIS")]
    void LogDebug(string message)
    {
        Rewired.Logger.Log(message);
    }
    List<DeviceRecord> GetJoystickDescriptors()
    {
        return EnumerateDevices();
    }
}
partial class DirectInputJoystickManager
{
    partial class JoystickEntry : IInputManagerJoystick, IInputManagerJoystickPublic
    {
        /// <summary>
        /// Stays -1 from the constructor until assigned through rewiredId.
        /// </summary>
        int rewiredIdentifier;
        /// <summary>
        /// A negative value means no system index, so systemId returns null.
        /// </summary>
        int systemIndex;
        public Guid hardwareGuid;
        public string hardwareName;
        public readonly InputQueueHandle Manager;
        public ControllerConfig config;
        public ControllerInfo info;
        public string productName;
        public string fallbackName;
        public int deviceFlags;
        public Guid instanceId;
        public Guid devicePathId;
        public Guid hashedGuid;
        public int sequenceNumber;
        public bool hasCustomName;
        public string customName;
        public string serialNumber;
        /// <summary>
        /// axisCount and buttonCount size the value arrays and must equal the updater's counts in
        /// FillData.
        /// </summary>
        public int axisCount;
        public int buttonCount;
        public int vendorId;
        /// <summary>
        /// Raw button count, as distinct from buttonCount, which also includes eight slots per hat.
        /// </summary>
        public int ButtonCount;
        public int HatCount;
        public bool isVirtual;
        float[] axisValues;
        bool[] buttonValues;
        HardwareJoystickMap_InputManager hardwareMap;
        Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareMapResolver;
        /// <summary>
        /// Set when the resolved hardware map carries an empty guid.
        /// </summary>
        bool guidMissing;
        /// <summary>
        /// Latches true on the first nonzero axis or pressed button. Nothing shown resets it, but
        /// CopyStateFrom overwrites it.
        /// </summary>
        bool hasReceivedInput;
        bool isInitialized;
        // InputManager members
        [global::Rewired.CustomObfuscation(rename=false)]
        public int rewiredId { get { return rewiredIdentifier; } set { rewiredIdentifier = value; } }
        [global::Rewired.CustomObfuscation(rename=false)]
        public int inputManagerId { get { return systemIndex; } set { systemIndex = value; } }
        [global::Rewired.CustomObfuscation(rename=false)]
        public string name { get { if (hardwareName != "Unknown Controller") return hardwareName; if (hasCustomName && !string.IsNullOrEmpty(customName)) return customName; return fallbackName; } }
        [global::Rewired.CustomObfuscation(rename=false)]
        public long? systemId { get { if (systemIndex < 0) return null; return (long)systemIndex; } }
        [global::Rewired.CustomObfuscation(rename=false)]
        public int unityId { get { return 0; } }
        [global::Rewired.CustomObfuscation(rename=false)]
        public Extension extension { get { return null; } }
        [global::Rewired.CustomObfuscation(rename=false)]
        public Guid instanceGuid { get { return instanceId; } }
        [global::Rewired.CustomObfuscation(rename=false)]
        public Guid persistentGuid { get { return instanceGuid; } }
        // IInputManagerJoystickPublic
        [global::Rewired.CustomObfuscation(rename=false)]
        public void SetVibration(float amount, int motorIndex) { }
        [global::Rewired.CustomObfuscation(rename=false)]
        public void StopVibration() { }
        /// <summary>
        /// Both ids start at -1. The value arrays stay null until Initialize2, so Update, FillData
        /// and CopyStateFrom need Initialize2 to have run first.
        /// </summary>
        public JoystickEntry(InputQueueHandle sourceJoystick, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager)
        {
            Manager = sourceJoystick;
            hardwareMapResolver = getHardwareJoystickMap_InputManager;
            systemIndex = -1;
            rewiredIdentifier = -1;
        }
        /// <summary>
        /// fallbackName and devicePathId must be set before this call because they feed hashedGuid.
        /// The hardware map is loaded before its guid and name are read. buttonCount adds eight
        /// slots per hat, so 12 buttons and 1 hat give 20. The arrays are allocated before the
        /// handle is enabled and the first Update runs.
        /// </summary>
        public void Initialize2()
        {
            hashedGuid = MiscTools.CreateGuidHashSHA1(fallbackName + devicePathId);
            axisCount = vendorId;
            buttonCount = ButtonCount + HatCount * 8;
            LoadDefaultHardwareMap();
            hardwareGuid = hardwareMap.hardwareMapIdentifier.guid;
            hardwareName = hardwareMap.controllerName;
            guidMissing = hardwareGuid == Guid.Empty;
            axisValues = new float[axisCount];
            buttonValues = new bool[buttonCount];
            Manager.Enable();
            Update();
        }
        /// <summary>
        /// Copies the ids, the received-input flag and the handle state. Only the overlapping
        /// prefix of each array is copied: with 6 axes here and 4 in the other entry, axes 0 to 3
        /// are copied and 4 to 5 keep their values.
        /// </summary>
        public void CopyStateFrom(JoystickEntry other)
        {
            if (other == null) return;
            systemIndex = other.systemIndex;
            rewiredIdentifier = other.rewiredIdentifier;
            for (int i = 0; i < Rewired.Utils.MathTools.Min(axisValues.Length, other.axisValues.Length); i++)
            {
                axisValues[i] = other.axisValues[i];
            }
            for (int i = 0; i < Rewired.Utils.MathTools.Min(buttonValues.Length, other.buttonValues.Length); i++)
            {
                buttonValues[i] = other.buttonValues[i];
            }
            hasReceivedInput = other.hasReceivedInput;
            Manager.CopyFrom(other.Manager);
        }
        [global::Rewired.CustomObfuscation(rename=false)]
        public void Update()
        {
            Manager.ApplyUpdateLoop();
            bool[] btns = Manager.EffectiveValues;
            int[] pov = Manager.InputState.ButtonBits;
            UpdateAxes(btns, pov);
            UpdateButtons(btns, pov);
            Manager.ClearFrameFlags();
        }
        [global::Rewired.CustomObfuscation(rename=false)]
        public void FillData(ControllerDataUpdater dataUpdater)
        {
            // A mismatch in either count throws before anything is copied. The updater's
            // hasReceivedInput is only ever raised here, never cleared.
            if (axisCount != dataUpdater.axisCount || buttonCount != dataUpdater.buttonCount)
            {
                throw new Exception("This controller signature does not match the data object!");
            }
            for (int i = 0; i < axisCount; i++)
            {
                dataUpdater.axisValues[i] = axisValues[i];
            }
            for (int i = 0; i < buttonCount; i++)
            {
                dataUpdater.buttonValues[i] = buttonValues[i];
            }
            if (hasReceivedInput && dataUpdater.hasReceivedInput == false)
            {
                dataUpdater.hasReceivedInput = true;
            }
        }
        /// <summary>
        /// Returns 2 for the same rewiredIdentifier, or for the same instance guid when vendorId,
        /// ButtonCount and HatCount also match. Returns 1 for a matching hashedGuid under the same
        /// hardware checks, and 0 otherwise. Identifiers are compared before any hardware check, so
        /// two entries both still at -1 score 2.
        /// </summary>
        public int CompareIdentity(JoystickEntry other)
        {
            if (other.rewiredIdentifier == rewiredIdentifier) return 2;
            if (vendorId != other.vendorId) return 0;
            if (ButtonCount != other.ButtonCount) return 0;
            if (HatCount != other.HatCount) return 0;
            if (other.instanceGuid == instanceGuid) return 2;
            if (other.hashedGuid == hashedGuid) return 1;
            return 0;
        }
        BridgedControllerHWInfo ToHardwareInfo()
        {
            BridgedControllerHWInfo y = new BridgedControllerHWInfo();
            FillHardwareInfo(y);
            return y;
        }
        [global::Rewired.CustomObfuscation(rename=false)]
        public BridgedController ToBridgedController()
        {
            BridgedController y = new BridgedController();
            FillControllerInfo(y);
            return y;
        }
        [global::Rewired.CustomObfuscation(rename=false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs()
        {
            return new ControllerDisconnectedEventArgs(rewiredIdentifier);
        }
        /// <summary>
        /// Any exception, including one from a null Source, yields false.
        /// </summary>
        public bool TryPollSource()
        {
            try
            {
                Manager.Source.Poll();
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// A null source is skipped and any exception from Unacquire is swallowed, so a failed
        /// suspend is silent.
        /// </summary>
        public void TrySuspendSource()
        {
            try
            {
                if (Manager.Source != null)
                {
                    Manager.Source.Unacquire();
                }
            }
            catch { }
        }
        /// <summary>
        /// Mirrors TrySuspendSource: a null source is skipped and any exception from Acquire is
        /// discarded.
        /// </summary>
        public void TryResumeSource()
        {
            try
            {
                if (Manager.Source != null)
                {
                    Manager.Source.Acquire();
                }
            }
            catch { }
        }
        /// <summary>
        /// Chooses the cast by the map's platform; a map for any other platform leaves the axis
        /// values unchanged. Each map entry's position becomes the axis index.
        /// </summary>
        void UpdateAxes(bool[] btns, int[] pov)
        {
            if (axisCount <= 0) return;
            if (hardwareMap.map.platform == InputPlatform.RawInput)
            {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base rawMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;
                if (rawMap.Axes_orig != null)
                {
                    for (int i = 0; i < rawMap.Axes_orig.Length; i++)
                    {
                        ApplyAxis(rawMap.Axes_orig[i], i, btns, pov);
                    }
                }
            }
            else if (hardwareMap.map.platform == InputPlatform.DirectInput)
            {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base dinputMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map;
                if (dinputMap.Axes_orig != null)
                {
                    for (int i = 0; i < dinputMap.Axes_orig.Length; i++)
                    {
                        ApplyAxis(dinputMap.Axes_orig[i], i, btns, pov);
                    }
                }
            }
        }
        void ApplyAxis(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base map, int index, bool[] btns, int[] pov)
        {
            // A map listing more axes than axisCount throws on the first extra one, after the
            // earlier axes have already been written.
            if (index >= axisCount) throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
            axisValues[index] = EvaluateAxisSource(map, btns, pov);
            // Only a nonzero value counts as input, so an axis resting at exactly zero never sets
            // the flag.
            if (hasReceivedInput == false && axisValues[index] != 0) hasReceivedInput = true; // we have received input
        }
        /// <summary>
        /// Follows the same platform dispatch as UpdateAxes, with map position used as the button
        /// index.
        /// </summary>
        void UpdateButtons(bool[] btns, int[] pov)
        {
            if (buttonCount <= 0) return;
            if (hardwareMap.map.platform == InputPlatform.RawInput)
            {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base rawMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;
                if (rawMap.Buttons_orig != null)
                {
                    for (int i = 0; i < rawMap.Buttons_orig.Length; i++)
                    {
                        ApplyButton(rawMap.Buttons_orig[i], i, btns, pov);
                    }
                }
            }
            else if (hardwareMap.map.platform == InputPlatform.DirectInput)
            {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base dinputMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map;
                if (dinputMap.Buttons_orig != null)
                {
                    for (int i = 0; i < dinputMap.Buttons_orig.Length; i++)
                    {
                        ApplyButton(dinputMap.Buttons_orig[i], i, btns, pov);
                    }
                }
            }
        }
        void ApplyButton(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base map, int index, bool[] btns, int[] pov)
        {
            // A map listing more buttons than buttonCount throws here, after the earlier buttons
            // have already been written.
            if (index >= buttonCount) throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            buttonValues[index] = IsButtonPressed(map, btns, pov);
            // Only a pressed button sets the flag; a release never clears it.
            if (buttonValues[index])
            {
                if (hasReceivedInput == false) hasReceivedInput = true; // we have received input
            }
        }
    }
}
