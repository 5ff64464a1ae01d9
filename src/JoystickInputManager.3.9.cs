/*
 * Wraps detected joystick devices so their axis and button states can be read each frame and
 * handed to Rewired. SyncJoystickList disposes wrappers that have dropped out of the current
 * device list, and GetHardwareJoysticks returns what BuildJoystickList produces. Each nested
 * Joystick is constructed around a ButtonStateTracker, has its descriptive fields (baseName,
 * hashSalt, axisBase, buttonBase, hatCount) filled in, and then gets Initialize2, which loads a
 * hardware map, sizes its value arrays and performs a first Update. After that, Update refreshes
 * the tracker and copies mapped states into the arrays, and FillData pushes those arrays into a
 * ControllerDataUpdater whose counts must match.
 */
using UnityEngine;
using System.Collections.Generic;
using Guid = System.Guid;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IDirectInputSource
{
    /// <summary>
    /// Disposes every non-null entry of previousJoysticks that List.Contains does not find in
    /// currentJoysticks; if currentJoysticks is null, all non-null previous entries are disposed,
    /// and a null previousJoysticks does nothing.
    /// </summary>
    private void SyncJoystickList(List<JoystickInputManager.Joystick> currentJoysticks, List<JoystickInputManager.Joystick> previousJoysticks)
    {
        if (previousJoysticks != null) {
            for (int i = 0; i < previousJoysticks.Count; i++)
            {
                if (previousJoysticks[i] == null) continue;
                if (currentJoysticks != null && currentJoysticks.Contains(previousJoysticks[i])) continue;
                previousJoysticks[i].Dispose3();
            }
        }
    }

    /// <summary>
    /// Calls to this method are removed at compile time unless the DEBUGTHIS symbol is defined
    /// where it is called.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUGTHIS")]
    private void DebugLog(string message)
    {
        Rewired.Logger.Log(message);
    }

    private List<JoystickInputManager.DeviceInfoEntry> GetHardwareJoysticks()
    {
        return BuildJoystickList();
    }
    
    private partial class Joystick : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic
    {
        /// <summary>
        /// Both ids start at -1 (set in the constructor), meaning not yet assigned.
        /// </summary>
        private int rewiredIdValue;
        private int inputManagerIdValue;
        
        [Rewired.CustomObfuscation(rename = false)]
        public int rewiredId { get { return rewiredIdValue; } set { rewiredIdValue = value; } }

        [Rewired.CustomObfuscation(rename = false)]
        public int inputManagerId { get { return inputManagerIdValue; } set { inputManagerIdValue = value; } }
        
        [Rewired.CustomObfuscation(rename = false)]
        public string Name
        {
            get
            {
                // The hardware map's controllerName wins unless it is the "Unknown Controller"
                // placeholder; then the alternate name is used if enabled and non-empty, otherwise
                // baseName. Before Initialize2 runs, hardwareName is null, which differs from the
                // placeholder, so this returns null.
                if (hardwareName != "Unknown Controller") return hardwareName;
                if (useAltName && !string.IsNullOrEmpty(alternateName)) return alternateName;
                return baseName;
            }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public long? systemId
        {
            get
            {
                // An unassigned id of -1 yields null; for example, an id of 3 yields 3L.
                if (inputManagerIdValue < 0) return null;
                return (long)inputManagerIdValue;
            }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public int unityId { get { return 0; } }

        [Rewired.CustomObfuscation(rename = false)]
        public Rewired.Controller.Extension extension { get { return null; } }

        [Rewired.CustomObfuscation(rename = false)]
        public Guid instanceGuid { get { return instanceKey; } }

        [Rewired.CustomObfuscation(rename = false)]
        public Guid persistentGuid
        {
            // Returns the same value as instanceGuid, which is instanceKey.
            get { return instanceGuid; }
        }

        [Rewired.CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex) { }
        
        [Rewired.CustomObfuscation(rename = false)]
        public void StopVibration() { }

        public Guid hardwareGuid;
        public string hardwareName;
        public readonly JoystickInputManager.ButtonStateTracker SourceJoystick;
        public DeviceInstance Descriptor;
        public JoystickInputManager.ControllerReportCode HardwareInfo;
        public string productName;
        public string baseName;
        public int hardwareProductId;
        public Guid instanceKey;
        public Guid hashSalt;
        public Guid signatureGuid;
        public int spareCounter;
        public bool useAltName;
        public string alternateName;
        public string serialNumber;
        public int axisCount;
        public int buttonCount;
        public int axisBase;
        public int buttonBase;
        public int hatCount;
        public bool isCalibrated;
        private float[] axisValues;
        private bool[] buttonValues;
        private Rewired.HardwareJoystickMap_InputManager hardwareMap;
        private System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> mapResolver;
        
        /// <summary>
        /// Set in Initialize2 when the loaded hardware map carries Guid.Empty.
        /// </summary>
        private bool isGuidEmpty;
        
        /// <summary>
        /// Latched to true by the first non-zero axis or pressed button and not reset in this
        /// class; CopyFrom can overwrite it.
        /// </summary>
        private bool hasAnyInput;
        
        private bool hasPendingUpdate;

        /// <summary>
        /// Ids are set to -1 so that systemId reports null until an id is assigned.
        /// </summary>
        public Joystick(JoystickInputManager.ButtonStateTracker sourceJoystick, System.Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager)
        {
            SourceJoystick = sourceJoystick;
            mapResolver = getHardwareJoystickMap_InputManager;
            inputManagerIdValue = -1;
            rewiredIdValue = -1;
        }

        /// <summary>
        /// Expects baseName, hashSalt, axisBase, buttonBase and hatCount to be set beforehand. The
        /// signature is a SHA1-based Guid of baseName joined with hashSalt's string form. Each hat
        /// adds eight buttons; for example, buttonBase 12 with hatCount 1 gives buttonCount 20.
        /// </summary>
        public void Initialize2()
        {
            signatureGuid = Rewired.Utils.MiscTools.CreateGuidHashSHA1(baseName + hashSalt);

            axisCount = axisBase;
            buttonCount = buttonBase + hatCount * 8;
            LoadDefaultHardwareMap();
            
            // hardwareMap is dereferenced here, so LoadDefaultHardwareMap must have set it or this
            // line throws.
            hardwareGuid = hardwareMap.hardwareMapIdentifier.guid;
            hardwareName = hardwareMap.controllerName;

            isGuidEmpty = (hardwareGuid == Guid.Empty);

            // Init the data structure
            axisValues = new float[axisCount];
            buttonValues = new bool[buttonCount];
            
            // The tracker is enabled and the arrays are allocated before the first Update, because
            // the read methods write into axisValues and buttonValues.
            SourceJoystick.Enable();
            
            Update();
        }

        /// <summary>
        /// Copies ids, input flag and tracker state, but only the overlapping prefix of the value
        /// arrays. For example, with 6 local axes and 4 in other, only axes 0 to 3 are copied and
        /// axes 4 and 5 keep their values. Both objects need allocated arrays, meaning Initialize2
        /// has run on each. Counts, names and guids are not copied.
        /// </summary>
        public void CopyFrom(Joystick other)
        {
            if (other == null) {
                return;
            }

            inputManagerIdValue = other.inputManagerIdValue;
            rewiredIdValue = other.rewiredIdValue;

            for (int i = 0; i < Rewired.Utils.MathTools.Min(axisValues.Length, other.axisValues.Length); i++) {
                axisValues[i] = other.axisValues[i];
            }

            for (int i = 0; i < Rewired.Utils.MathTools.Min(buttonValues.Length, other.buttonValues.Length); i++) {
                buttonValues[i] = other.buttonValues[i];
            }

            hasAnyInput = other.hasAnyInput;
            
            SourceJoystick.ImportFrom(other.SourceJoystick);
        }

        [Rewired.CustomObfuscation(rename = false)]
        public void Update()
        {
            // The tracker is refreshed first, both reads then see the same snapshot, and frame
            // flags are cleared only after the reads so per-frame state is visible while mapping.
            SourceJoystick.UpdateButtons();
            
            var buttonStates = SourceJoystick.ButtonStates;
            var stateValues = SourceJoystick.CurrentState.RawValues;

            ReadAxes(buttonStates, stateValues);
            ReadButtons(buttonStates, stateValues);
            
            SourceJoystick.ClearFrameFlags();
        }

        [Rewired.CustomObfuscation(rename = false)]
        public void FillData(Rewired.ControllerDataUpdater dataUpdater)
        {
            // The data object must have exactly the same axis and button counts as this joystick,
            // otherwise this throws before anything is written.
            if (axisCount != dataUpdater.axisCount) {
                throw new System.Exception("This controller signature does not match the data object!");
            }
            if (buttonCount != dataUpdater.buttonCount) {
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
            // Only raises hasReceivedInput and never clears it.
            if (hasAnyInput && !dataUpdater.hasReceivedInput)
            {
                dataUpdater.hasReceivedInput = true;
            }
        }

        /// <summary>
        /// Returns 2 when the rewired ids are equal, or when the axis, button and hat layouts match
        /// and the instance guids are equal. Returns 1 when the layouts and signatureGuid match,
        /// and 0 otherwise. Because the id check comes first, two joysticks with unassigned ids of
        /// -1 score 2.
        /// </summary>
        public int CompareWith(Joystick other)
        {
            if (other.rewiredIdValue == rewiredIdValue) return 2;
            if (axisBase != other.axisBase) return 0;
            if (buttonBase != other.buttonBase) return 0;
            if (hatCount != other.hatCount) return 0;
            if (other.instanceGuid == instanceGuid) return 2;
            if (other.signatureGuid != signatureGuid) return 0;
            return 1;
        }

        private Rewired.BridgedControllerHWInfo CreateHardwareInfo()
        {
            Rewired.BridgedControllerHWInfo controller = new Rewired.BridgedControllerHWInfo();
            FillHardwareInfo(controller);
            return controller;
        }

        [Rewired.CustomObfuscation(rename = false)]
        public Rewired.BridgedController ToBridgedController()
        {
            Rewired.BridgedController controller = new Rewired.BridgedController();
            FillControllerInfo(controller);
            return controller;
        }

        [Rewired.CustomObfuscation(rename = false)]
        public Rewired.ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs()
        {
            // Carries rewiredIdValue, which is -1 if no id was ever assigned.
            return new Rewired.ControllerDisconnectedEventArgs(rewiredIdValue);
        }

        public bool TryInitializeSource()
        {
            // Any exception from the source's Initialize is swallowed and reported as false.
            try
            {
                SourceJoystick.Source.Initialize();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void TryReleaseSource()
        {
            // A null source is skipped, and any exception from Release is swallowed.
            try
            {
                if (SourceJoystick.Source != null) {
                    SourceJoystick.Source.Release();
                }
            }
            catch { }
        }

        public void TryStopSource()
        {
            // A null source is skipped, and any exception from Stop is swallowed.
            try
            {
                if (SourceJoystick.Source != null) {
                    SourceJoystick.Source.Stop();
                }
            }
            catch { }
        }

        private void ReadAxes(bool[] buttonStates, int[] stateValues)
        {
            if (axisCount <= 0) {
                return;
            }

            // The axis list is taken from the hardware map by platform: RawInput maps use their
            // RawInput axes and DirectInput maps use their DirectInput axes. Any other platform
            // leaves both lists null, so nothing is read and axisValues keep their previous
            // contents.
            System.Collections.Generic.IList<Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base.Axis> rawAxes = null;
            Rewired.InputPlatform platform = hardwareMap.map.platform;
            if (platform == Rewired.InputPlatform.RawInput)
            {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base rawMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;
                rawAxes = rawMap.Axes_orig;
            }

            System.Collections.Generic.IList<Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base.Axis> directAxes = null;
            if (platform == Rewired.InputPlatform.DirectInput)
            {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base directMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map;
                directAxes = directMap.Axes_orig;
            }

            if (rawAxes == null)
            {
                if (directAxes == null) return;
                // The position k in the map's list is used directly as the index into axisValues.
                for (int k = 0; k < directAxes.Count; k++) {
                    ReadAxis(directAxes[k], k, buttonStates, stateValues);
                }
            } else
            {
                for (int k = 0; k < rawAxes.Count; k++) {
                    ReadAxis(rawAxes[k], k, buttonStates, stateValues);
                }
            }
        }

        private void ReadButtons(bool[] buttonStates, int[] stateValues)
        {
            if (buttonCount <= 0) {
                return;
            }

            // Follows the same platform selection as ReadAxes, but for buttons; for other
            // platforms buttonValues are left unchanged.
            System.Collections.Generic.IList<Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base.Button> rawButtons = null;
            Rewired.InputPlatform platform = hardwareMap.map.platform;
            if (platform == Rewired.InputPlatform.RawInput)
            {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base rawMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;
                rawButtons = rawMap.Buttons_orig;
            }

            System.Collections.Generic.IList<Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base.Button> directButtons = null;
            if (platform == Rewired.InputPlatform.DirectInput)
            {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base directMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map;
                directButtons = directMap.Buttons_orig;
            }

            if (rawButtons == null)
            {
                if (directButtons == null) return;
                for (int k = 0; k < directButtons.Count; k++) {
                    ReadButton(directButtons[k], k, buttonStates, stateValues);
                }
            } else
            {
                for (int k = 0; k < rawButtons.Count; k++) {
                    ReadButton(rawButtons[k], k, buttonStates, stateValues);
                }
            }
        }

        private void ReadAxis(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base axis, int index, bool[] buttonStates, int[] stateValues)
        {
            // Throws when the map lists more axes than axisCount. If it lists fewer, the trailing
            // entries are never written and keep their earlier values.
            if (index >= axisCount) {
                throw new System.Exception("Number of axes in hardware map does not match number of axes found in controller!");
            }
            
            axisValues[index] = GetAxisValue(axis, buttonStates, stateValues);
            // Any non-zero value, positive or negative, latches hasAnyInput.
            if (!hasAnyInput && axisValues[index] != 0.0f) {
                hasAnyInput = true;
            }
        }

        private void ReadButton(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base button, int index, bool[] buttonStates, int[] stateValues)
        {
            // Throws when the map lists more buttons than buttonCount, including the eight per hat
            // added in Initialize2.
            if (index >= buttonCount) {
                throw new System.Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            }
            
            buttonValues[index] = IsButtonPressed(button, buttonStates, stateValues);
            if (!hasAnyInput && buttonValues[index]) {
                hasAnyInput = true;
            }
        }
    }
}
