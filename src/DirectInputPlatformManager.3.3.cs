/*
 * Tracks game controllers attached through DirectInput and turns their raw state into Rewired axis
 * and button values. The manager detects changes in the attached device set, compares joystick
 * lists by instance GUID to raise connect or disconnect events, and disposes new entries that are
 * not in the old list. Each JoystickEntry loads a hardware map and, on Update, reads its
 * ButtonStateBuffer through the map's DirectInput or RawInput axis and button definitions into
 * float and bool arrays. FillData then copies those arrays into a ControllerDataUpdater.
 * Initialize2 must run before Update, CopyFrom or FillData, because it loads the map and creates
 * the arrays.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Utils;

internal partial class DirectInputPlatformManager : PlatformInputManager, IInputStateSink
{

    /// <summary>
    /// Raises one event, in the direction given by eventControllerConnect, for each non-null old
    /// entry that has no new entry with the same instanceGuid. Example: old {A, B} and new {B, C}
    /// raise one event, for A only. A null old list raises nothing. Swapping the lists and passing
    /// true reports arrivals instead of departures.
    /// </summary>
    private void SyncJoysticks(List<JoystickEntry> oldJoysticks, List<JoystickEntry> newJoysticks, bool eventControllerConnect)
    {
        if (oldJoysticks == null) return;
        int cnt = oldJoysticks.Count;
        for (int i = 0; i < cnt; i++)
        {
            JoystickEntry oldJoy = oldJoysticks[i];
            if (oldJoy == null) continue;
            // Read on each pass so that a null new list counts as empty, which leaves every old
            // entry unmatched.
            int ncnt = (newJoysticks != null) ? newJoysticks.Count : 0;
            bool found = false;
            for (int n = 0; n < ncnt; n++)
            {
                JoystickEntry newJoy = newJoysticks[n];
                if (newJoy == null || oldJoy.instanceGuid != newJoy.instanceGuid) continue;
                found = true;
                break;
            }
            if (found) continue;
            // Not found
            RaiseConnectionEvent(oldJoy, eventControllerConnect);
        }
    }

    /// <summary>
    /// A connect passes handlers a fresh BridgedController built from the entry. A disconnect
    /// passes only the entry's rewiredId. A null handler is skipped.
    /// </summary>
    private void RaiseConnectionEvent(JoystickEntry joy, bool connected)
    {
        if (connected)
        {
            if (_DeviceConnectedEvent != null) _DeviceConnectedEvent(joy.ToBridgedController());
        }
        else
        {
            if (_DeviceDisconnectedEvent != null) _DeviceDisconnectedEvent(joy.ToControllerDisconnectedEventArgs());
        }
    }

    /// <summary>
    /// The attached count is checked first. If it differs from deviceCount2, the new count is
    /// stored and a change is reported without asking the tracker. Example: stored 2, now 3, so 3
    /// is stored and true is returned. The next call with 3 falls through to the tracker, which is
    /// consulted only while deviceCountCache is positive.
    /// </summary>
    private bool HasJoystickChanges()
    {
        // Update number of devices
        int devCount = directInput.GetDeviceCount(DeviceType.GameControl, EnumerationFlags.AttachedOnly);
        if (deviceCount2 != devCount)
        {
            deviceCount2 = devCount;
            return true;
        }

        if (deviceCountCache > 0)
        {
            if (deviceTracker.HasChanged()) return true;
        }

        return false;
    }

    /// <summary>
    /// Disposes each non-null entry of the new list that List.Contains does not find in the old
    /// list. Entries found there are kept. A null new list does nothing, and a null old list
    /// disposes every new entry.
    /// </summary>
    private void ReleaseMissingJoysticks(List<JoystickEntry> oldJoysticks, List<JoystickEntry> newJoysticks)
    {
        if (newJoysticks == null) return;
        int cnt = newJoysticks.Count;
        for (int i = 0; i < cnt; i++)
        {
            if (newJoysticks[i] == null) continue;
            if (oldJoysticks != null && oldJoysticks.Contains(newJoysticks[i])) continue;
            newJoysticks[i].Dispose();
        }
    }

    /// <summary>
    /// Because of the Conditional attribute, calls to this method and the evaluation of their
    /// arguments are removed unless DEBUGTHIS is defined.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUGTHIS")]
    private void LogDebugMessage(string msg)
    {
        Logger.Log(msg);
    }

    private List<DeviceRecord> GetJoysticks()
    {
        return BuildDeviceList();
    }

    private partial class JoystickEntry : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic
    {
        /// <summary>
        /// Both ids start at -1 in the constructor. systemId reports null while inputManagerIdValue
        /// is still negative.
        /// </summary>
        private int rewiredIdValue;
        private int inputManagerIdValue;
        public Guid hardwareGuid;
        public string controllerName;

        /// <summary>
        /// Provides the per-frame button and raw axis state, and its Source is the device handle
        /// that is acquired, suspended and resumed.
        /// </summary>
        public readonly ButtonStateBuffer elementMap;
        public IDeviceInstance hardwareInfo;
        public ConnectionType platform;
        public string productName;
        public string fallbackName;
        public int deviceIndex;
        public Guid instanceGuidValue;
        public Guid mapGuid;
        public Guid hashGuid;
        public int productId;
        public bool useAlternateName;
        public string alternateName;
        public string description;
        public int axisCount;
        public int buttonCount;
        public int hardwareAxisCount;
        public int ButtonCount;
        public int HatCount;
        public bool isRemapped;

        float[] axisValues;
        bool[] buttonValues;
        HardwareJoystickMap_InputManager hardwareMap;
        Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareMapResolver;
        bool hasNoGuid;
        bool hasNewInput;
        bool isPendingUpdate;

        [Rewired.CustomObfuscation(rename = false)] public int rewiredId { get { return this.rewiredIdValue; } set { rewiredIdValue = value; } }
        [Rewired.CustomObfuscation(rename = false)] public int inputManagerId { get { return this.inputManagerIdValue; } set { inputManagerIdValue = value; } }
        [Rewired.CustomObfuscation(rename = false)] public string name
        {
            get
            {
                // A real controllerName wins. The alternate name is used only when the flag is set
                // and the name is non-empty. Otherwise fallbackName is used.
                if (this.controllerName != "Unknown Controller") return this.controllerName;
                if (useAlternateName && !String.IsNullOrEmpty(alternateName)) return alternateName;
                return this.fallbackName;
            }
        }
        [Rewired.CustomObfuscation(rename = false)] public Nullable<long> systemId
        {
            get
            {
                // Example: -1 gives null and 5 gives 5.
                if (inputManagerIdValue < 0) return null;
                return (long)inputManagerIdValue;
            }
        }
        [Rewired.CustomObfuscation(rename = false)] public int unityId { get { return 0; } }
        [Rewired.CustomObfuscation(rename = false)] public Rewired.Controller.Extension extension { get { return null; } }
        [Rewired.CustomObfuscation(rename = false)] public Guid instanceGuid { get { return instanceGuidValue; } }
        /// <summary>
        /// Same value as instanceGuid, so persistence is keyed to the device instance.
        /// </summary>
        [Rewired.CustomObfuscation(rename = false)] public Guid persistentGuid { get { return instanceGuid; } }

        /// <summary>
        /// Vibration requests are accepted and ignored.
        /// </summary>
        [Rewired.CustomObfuscation(rename = false)] public void SetVibration(float amount, int motorIndex) { }
        [Rewired.CustomObfuscation(rename = false)] public void StopVibration() { }

        /// <summary>
        /// Only the buffer and map resolver are stored here. The counts, names and GUIDs must be
        /// assigned before Initialize2, which creates the arrays.
        /// </summary>
        public JoystickEntry(ButtonStateBuffer sourceJoystick, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager)
        {
            this.elementMap = sourceJoystick;
            this.hardwareMapResolver = getHardwareJoystickMap_InputManager;
            this.inputManagerIdValue = -1;
            this.rewiredIdValue = -1;
        }

        public void Initialize2()
        {
            // Hashes fallbackName joined with the text of mapGuid, so entries with the same name
            // and map GUID share a hashGuid. GetMatchLevel uses this as its weaker match.
            this.hashGuid = MiscTools.CreateGuidHashSHA1(this.fallbackName + this.mapGuid);
            this.axisCount = this.hardwareAxisCount;
            // Each hat takes eight button slots after the plain buttons. Example: 12 buttons and 1
            // hat give 20.
            this.buttonCount = this.ButtonCount + this.HatCount * 8;
            LoadHardwareMap();

            // Get properties stored in the hardware map
            this.hardwareGuid = this.hardwareMap.hardwareMapIdentifier.guid;
            this.controllerName = this.hardwareMap.controllerName;
            // Set when the loaded map's identifier GUID is Guid.Empty.
            this.hasNoGuid = this.hardwareGuid == Guid.Empty;

            // Create buffers
            axisValues = new float[axisCount];
            // The arrays are sized from the counts computed above. Map indexes beyond them make
            // ReadAxis or ReadButton throw.
            buttonValues = new bool[buttonCount];

            elementMap.Suspend();

            // Read initial values
            this.Update();
        }

        public void CopyFrom(JoystickEntry other)
        {
            if (other == null) return;
            this.inputManagerIdValue = other.inputManagerIdValue;
            this.rewiredIdValue = other.rewiredIdValue;

            // Copies only the overlapping prefix. Example: 20 local buttons and 16 in other copy
            // 16 and leave the last 4 unchanged. Both entries must already have their arrays.
            for (int i = 0; i < MathTools.Min(buttonValues.Length, other.buttonValues.Length); i++)
            {
                buttonValues[i] = other.buttonValues[i];
            }
            for (int i = 0; i < MathTools.Min(axisValues.Length, other.axisValues.Length); i++)
            {
                axisValues[i] = other.axisValues[i];
            }
            this.hasNewInput = other.hasNewInput;

            // The element buffer state is merged after the values and ids have been taken over.
            this.elementMap.MergeFrom(other.elementMap);
        }

        /// <summary>
        /// The buffer is refreshed first, then both arrays are filled from the same snapshot. Frame
        /// flags are cleared only after both copies have read it.
        /// </summary>
        [Rewired.CustomObfuscation(rename = false)] public void Update()
        {
            // Update button values
            this.elementMap.Update2();

            // Get values from device
            bool[] deviceButtonValues = this.elementMap.ButtonValues;
            // Raw integer axis values. Both copy methods get both arrays because a mapped axis or
            // button may read from either.
            int[] axisMap = this.elementMap.ActiveState.AxisValues;

            // Read the input data into the axis/button arrays
            CopyAxisValues(deviceButtonValues, axisMap);
            CopyButtonValues(deviceButtonValues, axisMap);

            // Clear button output data
            this.elementMap.ClearFrameFlags();
        }

        [Rewired.CustomObfuscation(rename = false)] public void FillData(ControllerDataUpdater dataUpdater)
        {
            // The updater must have exactly this entry's axis and button counts, otherwise an
            // exception is thrown before anything is copied.
            if (axisCount != dataUpdater.axisCount || buttonCount != dataUpdater.buttonCount)
            {
                throw new System.Exception("This controller signature does not match the data object!");
            }

            for (int i = 0; i < axisCount; i++)
            {
                dataUpdater.axisValues[i] = axisValues[i];
            }
            for (int i = 0; i < buttonCount; i++)
            {
                dataUpdater.buttonValues[i] = buttonValues[i];
            }
            // This can only set hasReceivedInput, never clear it.
            if (hasNewInput)
            {
                if (!dataUpdater.hasReceivedInput) dataUpdater.hasReceivedInput = true;
            }
        }

        /// <summary>
        /// Tells what extent this controller's id matches another controller's id.
        /// </summary>
        public int GetMatchLevel(JoystickEntry other)
        {
            // A shared rewiredId scores 2 whatever the layout, so two unassigned entries at -1
            // also score 2. Otherwise axis, button and hat counts must all match. Then the same
            // instanceGuid scores 2, the same hashGuid scores 1, and anything else scores 0.
            if (other.rewiredId == rewiredId) return 2;
            if (other.hardwareAxisCount != hardwareAxisCount) return 0;
            if (other.ButtonCount != ButtonCount) return 0;
            if (other.HatCount != HatCount) return 0;
            if (other.instanceGuid == instanceGuid) return 2;
            if (other.hashGuid == hashGuid) return 1;
            return 0;
        }

        private BridgedControllerHWInfo CreateHardwareInfo()
        {
            // A new BridgedControllerHWInfo filled with this entry's data by FillHardwareInfo.
            var wrapper = new BridgedControllerHWInfo();
            FillHardwareInfo(wrapper);
            return wrapper;
        }

        [Rewired.CustomObfuscation(rename = false)] public BridgedController ToBridgedController()
        {
            // A new bridge object is built on each call and filled the same way.
            var bridge = new BridgedController();
            FillHardwareInfo(bridge);
            return bridge;
        }

        [Rewired.CustomObfuscation(rename = false)] public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs()
        {
            return new ControllerDisconnectedEventArgs(rewiredIdValue);
        }

        public bool TryRefreshSource()
        {
            // Any exception from Acquire, including a null Source, is reported as false instead of
            // propagating.
            try
            {
                elementMap.Source.Acquire();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Suspend()
        {
            try
            {
                // A null Source is skipped and exceptions are swallowed so callers can carry on.
                // Resume below behaves the same way.
                if (elementMap.Source != null) elementMap.Source.Suspend();
            }
            catch { }
        }

        public void Resume()
        {
            try
            {
                if (elementMap.Source != null) elementMap.Source.Resume();
            }
            catch { }
        }

        //
        // The following methods are private
        //

        private void CopyAxisValues(bool[] deviceButtonValues, int[] axisMap)
        {
            // Picks the map's platform and casts it to the matching base type. Map axis i is
            // written to axisValues[i]. A null axis list, or any other platform, leaves the
            // previous values in place.
            if (axisCount <= 0) return;

            InputPlatform platform = this.hardwareMap.map.platform;
            switch (platform)
            {
                case InputPlatform.DirectInput:
                    {
                        Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base platformMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)this.hardwareMap.map;
                        Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base.Axis[] axes = platformMap.Axes_orig;
                        if (axes == null) return;
                        for (int i = 0; i < axes.Length; i++)
                        {
                            ReadAxis(axes[i], i, deviceButtonValues, axisMap);
                        }
                    }
                    break;
                case InputPlatform.RawInput:
                    {
                        Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base platformMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)this.hardwareMap.map;
                        Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base.Axis[] axes = platformMap.Axes_orig;
                        if (axes == null) return;
                        for (int i = 0; i < axes.Length; i++)
                        {
                            ReadAxis(axes[i], i, deviceButtonValues, axisMap);
                        }
                    }
                    break;
            }
        }

        private void CopyButtonValues(bool[] deviceButtonValues, int[] axisMap)
        {
            // Same dispatch as for axes. Map button i is written to buttonValues[i], so
            // hat-derived slots are filled only where the map defines those indexes.
            if (buttonCount <= 0) return;

            InputPlatform platform = this.hardwareMap.map.platform;

            switch (platform)
            {
                case InputPlatform.DirectInput:
                    {
                        Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base platformMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)this.hardwareMap.map;
                        Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base.Button[] buttons = platformMap.Buttons_orig;
                        if (buttons == null) return;
                        for (int i = 0; i < buttons.Length; i++)
                        {
                            ReadButton(buttons[i], i, deviceButtonValues, axisMap);
                        }
                    }
                    break;
                case InputPlatform.RawInput:
                    {
                        Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base platformMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)this.hardwareMap.map;
                        Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base.Button[] buttons = platformMap.Buttons_orig;
                        if (buttons == null) return;
                        for (int i = 0; i < buttons.Length; i++)
                        {
                            ReadButton(buttons[i], i, deviceButtonValues, axisMap);
                        }
                    }
                    break;
            }
        }

        private void ReadAxis(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base inputSource, int axisIndex, bool[] deviceButtonValues, int[] axisMap)
        {
            // The map defines more axes than this controller has. Example: axisCount 4 with a
            // five-axis map writes indexes 0–3 and then throws at index 4.
            if (axisIndex >= axisCount)
            {
                throw new System.Exception("Number of axes in hardware map does not match number of axes found in controller!");
            }

            axisValues[axisIndex] = ReadAxisSource(inputSource, deviceButtonValues, axisMap);

            // The first nonzero axis value sets hasNewInput. Nothing shown here clears it again,
            // though CopyFrom overwrites it.
            if (!this.hasNewInput && this.axisValues[axisIndex] != 0.0f)
            {
                this.hasNewInput = true;
            }
        }

        private void ReadButton(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base inputSource, int buttonIndex, bool[] deviceButtonValues, int[] axisMap)
        {
            // As with axes, axes, earlier buttons are already written when an index past
            // buttonCount throws.
            if (buttonIndex >= buttonCount)
            {
                throw new System.Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            }

            buttonValues[buttonIndex] = ReadButtonSource(inputSource, deviceButtonValues, axisMap);
            // The first pressed button sets the same hasNewInput flag that FillData passes on.
            if (!this.hasNewInput && this.buttonValues[buttonIndex])
            {
                this.hasNewInput = true;
            }
        }

    }
}
