/*
 * Detects changes in the attached DirectInput game controllers, releases handlers that are no
 * longer active, and wraps each device in a handler that turns raw frames into axis and button
 * arrays through a hardware map. Change detection compares the attached device count with a cached
 * count and, while controllers are connected, also asks a device detector. A handler is
 * constructed, has its descriptive fields and raw element counts filled, and then gets Init, which
 * loads the map, sizes the value buffers and runs a first Update. After that, Update refreshes the
 * buffers from the report stream and FillData copies them into a caller's updater, whose counts
 * must match. GetMatchLevel and CopyFrom let one handler be paired with another and take over its
 * ids, values and stream state.
 */
using Rewired;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Rewired.Utils;
using Rewired.Interfaces;
using Rewired.Libraries.SharpDX.DirectInput;
using Rewired.Data.Mapping.HardwareJoystickMap;

internal partial class DirectInputJoystickManager : PlatformInputManager, IHidInputHost
{
    private DirectInput directInput = null;
    /// <summary>
    /// Gates the detector check in DetectDeviceChanges: while this is zero, the detector is never
    /// consulted.
    /// </summary>
    private int connectedCount = 0;
    /// <summary>
    /// Last attached game-control count seen by DetectDeviceChanges, kept so the next call can
    /// compare against it.
    /// </summary>
    private int directInputDeviceCount = 0;
    private DeviceDetector deviceDetector = null;

    /// <summary>
    /// Returns true on a count change and stores the new count, so a change is reported once; e.g.
    /// a cached 2 and a new 3 store 3 and return true, and the next call with 3 falls through to
    /// the detector check.
    /// </summary>
    private bool DetectDeviceChanges()
    {
        int newDeviceCount = directInput.GetDeviceCount(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly);
        if (directInputDeviceCount != newDeviceCount)
        {
            directInputDeviceCount = newDeviceCount;
            return true;
        }
        // The && short-circuits, so HasChanges runs only while connectedCount is above zero.
        if (connectedCount > 0 && deviceDetector.HasChanges()) return true;
        return false;
    }

    /// <summary>
    /// Disposes every non-null available handler that is not in the active list; a null active list
    /// means all of them are disposed, a null available list does nothing.
    /// </summary>
    private void ReleaseUnlistedJoysticks(List<HardwareJoystickHandler> activeJoysticks, List<HardwareJoystickHandler> availableJoysticks)
    {
        if (availableJoysticks == null) return;
        for (int i = 0; i < availableJoysticks.Count; i++)
        {
            if (availableJoysticks[i] == null)
            {
                continue;
            }
            bool isActiveJoystick = false;
            if (activeJoysticks != null)
            {
                isActiveJoystick = activeJoysticks.Contains(availableJoysticks[i]);
            }
            if (!isActiveJoystick)
            {
                availableJoysticks[i].Dispose3();
            }
        }
    }

    /// <summary>
    /// Calls to this method, including evaluation of their arguments, are omitted unless the
    /// DEBUGTHIS symbol is defined where the call is made.
    /// </summary>
    [Conditional("DEBUGTHIS")]
    private void LogDebug(string text) { Logger.Log(text); }

    private List<JoystickDevice> GetJoystickDevices()
    {
        return FindJoystickDevices();
    }

    private partial class HardwareJoystickHandler : IInputManagerJoystick, IInputManagerJoystickPublic
    {
        // joystick variables
        private int rewiredIdValue;
        /// <summary>
        /// Set to -1 in the constructor, which makes systemId null until a real id is assigned.
        /// </summary>
        private int inputManagerIdValue;
        public Guid HardwareGuid;
        public string HardwareControllerName;
        public readonly ControllerReportStream MapData;
        public IDirectInputDevice hardwareInfo;
        public ControllerKind joystickData;
        public string deviceName;
        public string fallbackName;
        public int hardwareFlags;
        public Guid instanceGuidValue;
        public Guid identityGuid;
        public Guid contentHash;
        public int productVersion;
        public bool useProductName;
        public string productName;
        public string sourceName;
        public int axisCount;
        public int buttonCount;
        public int rawAxisCount;
        public int ButtonCount;
        public int HatCount;
        public bool isMapped;

        /// <summary>
        /// Allocated in Init with axisCount and buttonCount entries and overwritten in place by
        /// each Update.
        /// </summary>
        private float[] axisValues; // pre-allocate for performance
        private bool[] buttonValues; // pre-allocate for performance

        /// <summary>
        /// Loaded by LoadDefaultHardwareMap during Init; the name, guid and every mapping pass read
        /// from it afterwards.
        /// </summary>
        private HardwareJoystickMap_InputManager hardwareMap;
        private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> mapResolver;

        private bool guidMissing;
        /// <summary>
        /// Latches true on the first nonzero axis or pressed button and is never reset here.
        /// </summary>
        private bool hasAnyInput;
        private bool isInitialized;

        #region IInputManagerJoystickPublic Implementation

        [CustomObfuscation(rename = false)]
        public int rewiredId { get { return rewiredIdValue; } set { rewiredIdValue = value; } }

        [CustomObfuscation(rename = false)]
        public int inputManagerId { get { return inputManagerIdValue; } set { inputManagerIdValue = value; } }

        [CustomObfuscation(rename = false)]
        public string name
        {
            get
            {
                // Name priority: the map's controller name unless it is the literal "Unknown
                // Controller", then the product name if enabled and non-empty, otherwise the
                // fallback name.
                if (HardwareControllerName != "Unknown Controller") return HardwareControllerName;
                if (useProductName && !string.IsNullOrEmpty(productName)) return productName;
                return fallbackName;
            }
        }

        [CustomObfuscation(rename = false)]
        public long? systemId { get { return (inputManagerIdValue < 0) ? null : new long?(inputManagerIdValue); } }

        [CustomObfuscation(rename = false)]
        public int unityId { get { return 0; } }

        [CustomObfuscation(rename = false)]
        public Rewired.Controller.Extension extension { get { return null; } }

        [CustomObfuscation(rename = false)]
        public Guid instanceGuid { get { return instanceGuidValue; } }

        /// <summary>
        /// Returns the same value as instanceGuid.
        /// </summary>
        [CustomObfuscation(rename = false)]
        public Guid persistentGuid { get { return instanceGuid; } }

        #endregion

        [CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex) { }
        [CustomObfuscation(rename = false)]
        public void StopVibration() { }

        /// <summary>
        /// Both ids start at -1, meaning unassigned; Init must run before Update, FillData or
        /// CopyFrom because the buffers and map do not exist yet.
        /// </summary>
        public HardwareJoystickHandler(ControllerReportStream sourceJoystick, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager)
        {
            this.MapData = sourceJoystick;
            this.mapResolver = getHardwareJoystickMap_InputManager;
            this.inputManagerIdValue = -1;
            this.rewiredIdValue = -1;
        }

        public void Init()
        {
            // The hash is built from the fallback name and identity guid joined as one string, so
            // two handlers with both values equal get the same hash, which GetMatchLevel uses for
            // its level-1 match.
            contentHash = MiscTools.CreateGuidHashSHA1(fallbackName + identityGuid);
            axisCount = rawAxisCount;
            // Each hat adds eight button slots after the plain buttons; e.g. 12 buttons and 1 hat
            // give 12 + 1 * 8 = 20.
            buttonCount = ButtonCount + HatCount * 8;
            // Must come before the next two lines, which read from the loaded map.
            LoadDefaultHardwareMap();
            HardwareGuid = hardwareMap.hardwareMapIdentifier.guid;
            HardwareControllerName = hardwareMap.controllerName;
            // True when the map supplies an empty guid.
            guidMissing = HardwareGuid == Guid.Empty;
            axisValues = new float[axisCount];
            buttonValues = new bool[buttonCount];
            // The stream is enabled and the buffers exist before this first Update, so the handler
            // holds values as soon as Init returns.
            MapData.Enable();
            Update();
        }

        /// <summary>
        /// Copies only the overlapping length of each buffer; e.g. 20 local buttons and 16 in the
        /// source copy 16, and slots 16 to 19 keep their values.
        /// </summary>
        public void CopyFrom(HardwareJoystickHandler refreshedJoystick)
        {
            if (refreshedJoystick == null) return;
            this.inputManagerIdValue = refreshedJoystick.inputManagerIdValue;
            this.rewiredIdValue = refreshedJoystick.rewiredIdValue;

            // Copy button/axis values
            for (int i = 0; i < MathTools.Min(buttonValues.Length, refreshedJoystick.buttonValues.Length); i++)
            {
                buttonValues[i] = refreshedJoystick.buttonValues[i];
            }
            for (int i = 0; i < MathTools.Min(axisValues.Length, refreshedJoystick.axisValues.Length); i++)
            {
                axisValues[i] = refreshedJoystick.axisValues[i];
            }
            this.hasAnyInput = refreshedJoystick.hasAnyInput;

            this.MapData.CopyFrom(refreshedJoystick.MapData);
        }

        [CustomObfuscation(rename = false)]
        public void Update()
        {
            // The frame is processed before the button and hat arrays are read, and its flags are
            // cleared only after both mapping passes have used them.
            MapData.ProcessFrame();
            bool[] nativeButtonValues = MapData.ButtonValues;
            int[] nativePovValues = MapData.CurrentState.HatValues;
            MapAxes(nativeButtonValues, nativePovValues);
            MapButtons(nativeButtonValues, nativePovValues);
            MapData.ClearFrameFlags();
        }

        [CustomObfuscation(rename = false)]
        public void FillData(ControllerDataUpdater dataUpdater)
        {
            // The updater's counts must equal this handler's counts, otherwise an exception is
            // thrown before anything is copied.
            if (dataUpdater.axisCount != axisCount || dataUpdater.buttonCount != buttonCount) throw new System.Exception("This controller signature does not match the data object!");

            // Axes
            for (int i = 0; i < axisCount; i++)
            {
                dataUpdater.axisValues[i] = axisValues[i];
            }

            // Buttons
            for (int i = 0; i < buttonCount; i++)
            {
                dataUpdater.buttonValues[i] = buttonValues[i];
            }

            // Only ever sets the updater's flag to true; it is never cleared here.
            if (hasAnyInput && !dataUpdater.hasReceivedInput)
            {
                dataUpdater.hasReceivedInput = true;
            }
        }

        /// <summary>
        /// Returns 2 for the same rewired id (including two handlers both still at -1), before any
        /// layout check; otherwise the axis, button and hat counts must match, then an equal
        /// instance guid gives 2 and an equal content hash gives 1.
        /// </summary>
        public int GetMatchLevel(HardwareJoystickHandler other)
        {
            if (other.rewiredIdValue == this.rewiredIdValue) return 2;
            if (this.rawAxisCount != other.rawAxisCount) return 0;
            if (this.ButtonCount != other.ButtonCount) return 0;
            if (this.HatCount != other.HatCount) return 0;

            // Check instance and then type
            if (other.instanceGuid == this.instanceGuid) return 2;
            if (other.contentHash == this.contentHash) return 1;
            return 0;
        }

        private BridgedControllerHWInfo CreateHardwareInfo()
        {
            var result = new BridgedControllerHWInfo();
            FillHardwareInfo(result);
            return result;
        }

        [CustomObfuscation(rename = false)]
        public BridgedController ToBridgedController()
        {
            var result = new BridgedController();
            FillHardwareInfo(result);
            return result;
        }

        [CustomObfuscation(rename = false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs()
        {
            return new ControllerDisconnectedEventArgs(rewiredIdValue);
        }

        /// <summary>
        /// Any exception from Acquire is caught and reported as false.
        /// </summary>
        public bool TryConnect()
        {
            try
            {
                MapData.Source.Acquire();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Exceptions are swallowed and a null source is skipped, so pausing never throws from
        /// here; ResumeBridge follows the same pattern.
        /// </summary>
        public void PauseBridge()
        {
            try
            {
                if (MapData.Source != null) MapData.Source.PauseBridge();
            }
            catch
            {
            }
        }

        public void ResumeBridge()
        {
            try
            {
                if (MapData.Source != null) MapData.Source.ResumeBridge();
            }
            catch
            {
            }
        }

        private void MapAxes(bool[] nativeButtonValues, int[] nativePovValues)
        {
            if (axisCount <= 0) return;
            // Only RawInput and DirectInput maps are handled; for any other platform the axis
            // buffer keeps its previous values. MapButtons dispatches the same way.
            var platform = hardwareMap.map.platform;
            if (platform == InputPlatform.RawInput)
            {
                var m_map = (Platform_RawInput_Base)hardwareMap.map;
                Platform_RawInput_Base.Axis[] axes = m_map.Axes_orig;
                if (axes != null)
                {
                    for (int i = 0; i < axes.Length; i++)
                    {
                        // The position in the map's axis array is the slot written in axisValues.
                        MapAxis(axes[i], i, nativeButtonValues, nativePovValues);
                    }
                }
                return;
            }
            if (platform == InputPlatform.DirectInput)
            {
                var m_map = (Platform_DirectInput_Base)hardwareMap.map;
                Platform_DirectInput_Base.Axis[] axes = m_map.Axes_orig;
                if (axes != null)
                {
                    for (int i = 0; i < axes.Length; i++)
                    {
                        MapAxis(axes[i], i, nativeButtonValues, nativePovValues);
                    }
                }
                return;
            }
        }

        private void MapButtons(bool[] nativeButtonValues, int[] nativePovValues)
        {
            if (buttonCount <= 0) return;
            var platform = hardwareMap.map.platform;
            if (platform == InputPlatform.RawInput)
            {
                var m_map = (Platform_RawInput_Base)hardwareMap.map;
                Platform_RawInput_Base.Button[] buttons = m_map.Buttons_orig;
                if (buttons != null)
                {
                    for (int i = 0; i < buttons.Length; i++)
                    {
                        MapButton(buttons[i], i, nativeButtonValues, nativePovValues);
                    }
                }
                return;
            }
            if (platform == InputPlatform.DirectInput)
            {
                var m_map = (Platform_DirectInput_Base)hardwareMap.map;
                Platform_DirectInput_Base.Button[] buttons = m_map.Buttons_orig;
                if (buttons != null)
                {
                    for (int i = 0; i < buttons.Length; i++)
                    {
                        MapButton(buttons[i], i, nativeButtonValues, nativePovValues);
                    }
                }
                return;
            }
        }

        private void MapAxis(Platform_RawOrDirectInput.Axis_Base a, int elementArrayIndex, bool[] nativeButtonValues, int[] nativePOVValues)
        {
            // A map with more axis entries than axisCount throws here instead of writing past the
            // buffer.
            if (elementArrayIndex >= axisCount) throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
            axisValues[elementArrayIndex] = GetAxisValue(a, nativeButtonValues, nativePOVValues);
            if (!hasAnyInput && axisValues[elementArrayIndex] != 0f)
            {
                hasAnyInput = true;
            }
        }

        private void MapButton(Platform_RawOrDirectInput.Button_Base b, int elementArrayIndex, bool[] nativeButtonValues, int[] nativePOVValues)
        {
            // A map with more button entries than buttonCount, including the eight slots per hat,
            // throws here.
            if (elementArrayIndex >= buttonCount) throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            buttonValues[elementArrayIndex] = EvaluateButton(b, nativeButtonValues, nativePOVValues);
            if (!hasAnyInput && buttonValues[elementArrayIndex])
            {
                hasAnyInput = true;
            }
        }
    }
}
