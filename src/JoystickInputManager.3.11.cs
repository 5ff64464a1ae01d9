/*
 * Represents hardware joysticks and turns their raw button and hat readings into per-device axis
 * and button arrays. A device is built around a ButtonStateReader and a hardware-map lookup;
 * Initialize2 then sizes its arrays from the map and runs the first Update. Each Update refreshes
 * the reader, walks the map's original axis and button entries to fill the arrays, and clears the
 * reader's per-frame flags. FillData copies the arrays into a Rewired data updater. MatchLevel and
 * CopyStateFrom let one device be compared with another and take over its state and ids, and
 * DisposeJoysticksInList disposes devices that were not kept.
 */
using System;
using System.Collections.Generic;

using Rewired;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Data.Mapping;


partial class JoystickInputManager : Rewired.PlatformInputManager, IJoystickInputSource
{


    /// <summary>
    /// Disposes every non-null device in j that is not contained in i. A null i disposes all of j,
    /// and a null j does nothing.
    /// </summary>
    private void DisposeJoysticksInList(List<JoystickInputManager.JoystickDevice> i, List<JoystickInputManager.JoystickDevice> j)
    {
        if (j == null) return;
        for (int l = 0; l < j.Count; l++)
        {
            if (j[l] != null)
            {
                if (i == null || !i.Contains(j[l]))
                {
                    j[l].Dispose4();
                }
            }
        }
    }

    /// <summary>
    /// Gets the list of discovered joysticks.
    /// </summary>
    private List<JoystickInputManager.ConnectedJoystick> GetJoystickInfos()
    {
        return BuildDeviceRecords();
    }

    // Hardware Joystick
    private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic
    {
        private int rewiredSlot;
        private int inputManagerIndex;

        public Guid ControllerTypeGuid;
        public string hardwareName;
        public readonly ButtonStateReader ButtonReader;
        public DeviceInfo settings;
        public ControllerKind DeviceKind;
        public string InstanceName;
        public string ProductName;
        public int ProductId;
        public Guid instanceKey;
        public Guid DeviceGuid;
        public Guid hashedGuid;
        public int priority;
        public bool IsBluetooth;
        public string BluetoothName;
        public string MatchTag;
        public int AxisCount;
        /// <summary>
        /// Logical button count: physical buttons plus eight per hat, set in Initialize2.
        /// </summary>
        public int ButtonCount2;
        public int HardwareAxisCount;
        public int ButtonCount;
        public int HardwareHatCount;
        public bool IsXInputDevice;

        private float[] axisValues; // axis values
        private bool[] buttonStates; // button values
        private HardwareJoystickMap_InputManager hardwareMap;
        private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareMap;
        /// <summary>
        /// Set in Initialize2 when the hardware map's identifier GUID is Guid.Empty.
        /// </summary>
        private bool hasEmptyGuid; // no GUID assigned
        /// <summary>
        /// Latches true once any axis reads non-zero or any button reads pressed. Update never
        /// clears it, and CopyStateFrom carries it over.
        /// </summary>
        private bool hasNonZeroInput;
        private bool isDirty;

        [CustomObfuscation(rename = false)]
        public int rewiredId { get { return rewiredSlot; } set { rewiredSlot = value; } }
        [CustomObfuscation(rename = false)]
        public int inputManagerId { get { return inputManagerIndex; } set { inputManagerIndex = value; } }

        [CustomObfuscation(rename = false)]
        public string name
        {
            get
            {
                // Uses the map's controller name unless it is the placeholder "Unknown
                // Controller". In that case a non-empty Bluetooth name is used for Bluetooth
                // devices, otherwise the product name. Before Initialize2, hardwareName is null
                // and is returned as is.
                if (hardwareName != "Unknown Controller") return hardwareName;
                return (IsBluetooth && !String.IsNullOrEmpty(BluetoothName)) ? BluetoothName : ProductName;
            }
        }
        [CustomObfuscation(rename = false)]
        public long? systemId { get { return (inputManagerIndex < 0) ? (long?)null : (long)inputManagerIndex; } }
        [CustomObfuscation(rename = false)]
        public int unityId { get { return 0; } }
        [CustomObfuscation(rename = false)]
        public Rewired.Controller.Extension extension { get { return null; } }
        [CustomObfuscation(rename = false)]
        public Guid instanceGuid { get { return instanceKey; } }
        [CustomObfuscation(rename = false)]
        public Guid persistentGuid { get { return instanceGuid; } }

        [CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex)
        {
        }

        [CustomObfuscation(rename = false)]
        public void StopVibration()
        {
        }

        public JoystickDevice(ButtonStateReader sourceJoystick, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager)
        {
            this.ButtonReader = sourceJoystick;
            this.getHardwareMap = getHardwareJoystickMap_InputManager;
            // default values
            this.inputManagerIndex = -1;
            this.rewiredSlot = -1;
        }

        public void Initialize2()
        {
            // Devices with the same product name and device GUID get the same hash, which
            // MatchLevel treats as a weaker match than the instance GUID.
            hashedGuid = MiscTools.CreateGuidHashSHA1(ProductName + DeviceGuid);
            AxisCount = HardwareAxisCount;
            // Each hat adds eight logical buttons. For example, 12 buttons and 1 hat give 20.
            ButtonCount2 = ButtonCount + (HardwareHatCount * 8);

            // The next lines read hardwareMap, so this call must leave it set.
            LoadHardwareMap();

            ControllerTypeGuid = hardwareMap.hardwareMapIdentifier.guid;
            hardwareName = hardwareMap.controllerName;
            this.hasEmptyGuid = (ControllerTypeGuid == Guid.Empty) ? true : false;
            axisValues = new float[AxisCount];
            buttonStates = new bool[ButtonCount2];
            ButtonReader.Pause();
            // Fills axisValues and buttonStates right away, so the arrays must be allocated before
            // this call.
            Update();
        }

        public void CopyStateFrom(JoystickDevice i)
        {
            // Only the overlapping prefix of each array is copied. For example, 6 axes here and 4
            // in i copy 4 and leave the last 2 unchanged. Both devices must already be
            // initialized.
            if (i == null) return;
            ButtonReader.CopyFrom(i.ButtonReader);
            int min;
            min = MathTools.Min(axisValues.Length, i.axisValues.Length);
            for (var index = 0; index < min; index++)
            {
                axisValues[index] = i.axisValues[index];
            }
            hasNonZeroInput = i.hasNonZeroInput;
            min = MathTools.Min(buttonStates.Length, i.buttonStates.Length);
            for (var index = 0; index < min; index++)
            {
                buttonStates[index] = i.buttonStates[index];
            }
            // The ids are taken over as well, so this device now reports i's slot and system id.
            inputManagerIndex = i.inputManagerIndex;
            rewiredSlot = i.rewiredSlot;
        }

        [CustomObfuscation(rename = false)]
        public void Update()
        {
            // The reader must be refreshed first so that ButtonValues and HatValues are current.
            // Its frame flags are reset only after both passes have read them.
            ButtonReader.UpdateButtons();
            // This local shadows the field: it holds the reader's raw values, which ReadAxes and
            // ReadButtons map into the fields.
            bool[] buttonStates = ButtonReader.ButtonValues;
            int[] hats = ButtonReader.CurrentState.HatValues;

            // Update axis scaled values
            ReadAxes(buttonStates, hats);

            // Update button values
            ReadButtons(buttonStates, hats);

            ButtonReader.ResetFrameFlags();
        }

        [CustomObfuscation(rename = false)]
        public void FillData(Rewired.ControllerDataUpdater dataUpdater)
        {

            // A size mismatch throws before anything is written, so the updater is never partly
            // filled.
            if (AxisCount != dataUpdater.axisCount) throw new Exception("This controller signature does not match the data object!");
            if (ButtonCount2 != dataUpdater.buttonCount) throw new Exception("This controller signature does not match the data object!");
            for (var index = 0; index < AxisCount; index++)
            {
                dataUpdater.axisValues[index] = axisValues[index];
            }
            for (var index = 0; index < ButtonCount2; index++)
            {
                dataUpdater.buttonValues[index] = buttonStates[index];
            }
            // Only ever sets hasReceivedInput; it is never cleared here.
            if (hasNonZeroInput && !dataUpdater.hasReceivedInput)
            {
                dataUpdater.hasReceivedInput = true;
            }
        }

        /// <summary>
        /// Returns 2 for a strong match, 1 for the same hashed GUID and 0 otherwise. Equal slots
        /// win before any layout check, so two devices still at -1 also score 2. Otherwise the
        /// axis, button and hat counts must all agree. For example, same counts with different
        /// instance GUIDs but an equal hash give 1.
        /// </summary>
        public int MatchLevel(JoystickDevice i)
        {
            if (i.rewiredSlot == this.rewiredSlot) return 2;
            if (HardwareAxisCount != i.HardwareAxisCount) return 0;
            if (ButtonCount != i.ButtonCount) return 0;
            if (HardwareHatCount != i.HardwareHatCount) return 0;
            if (i.instanceGuid == instanceGuid) return 2;
            if (i.hashedGuid == hashedGuid) return 1;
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
            FillControllerInfo(result);
            return result;
        }

        [CustomObfuscation(rename = false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs()
        {
            return new ControllerDisconnectedEventArgs(rewiredSlot);
        }

        /// <summary>
        /// Any exception from Start becomes false.
        /// </summary>
        public bool TryStart()
        {
            try
            {
                ButtonReader.Host.Start();
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Skips a null host and ignores any exception from stopping.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (ButtonReader.Host != null)
                {
                    ButtonReader.Host.Stop();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only RawInput and DirectInput maps are read. For other platforms, or a null axis list,
        /// axisValues keeps its previous contents. The position of each entry in Axes_orig is its
        /// slot in axisValues.
        /// </summary>
        private void ReadAxes(bool[] i, int[] j)
        {
            if (AxisCount <= 0) return; // no axes

            InputPlatform k = hardwareMap.map.platform;

            // Parse the axes_orig array
            if (k == InputPlatform.RAWINPUT)
            {
                var l = (HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;
                var m = l.Axes_orig;
                if (m == null) return;
                for (var n = 0; n < m.Length; n++)
                {
                    ReadAxis(m[n], n, i, j);
                }
            }
            else if (k == InputPlatform.DIRECTINPUT)
            {
                var l = (HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map;
                var m = l.Axes_orig;
                if (m == null) return;
                for (var n = 0; n < m.Length; n++)
                {
                    ReadAxis(m[n], n, i, j);
                }
            }
        }

        /// <summary>
        /// Mirrors ReadAxes for Buttons_orig into buttonStates, with the same platform and null
        /// handling.
        /// </summary>
        private void ReadButtons(bool[] i, int[] j)
        {
            if (ButtonCount2 <= 0) return; // no buttons

            InputPlatform k = hardwareMap.map.platform;

            // Parse the buttons_orig array
            if (k == InputPlatform.RAWINPUT)
            {
                var l = (HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;
                var m = l.Buttons_orig;
                if (m == null) return;
                for (var n = 0; n < m.Length; n++)
                {
                    ReadButton(m[n], n, i, j);
                }
            }
            else if (k == InputPlatform.DIRECTINPUT)
            {
                var l = (HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map;
                var m = l.Buttons_orig;
                if (m == null) return;
                for (var n = 0; n < m.Length; n++)
                {
                    ReadButton(m[n], n, i, j);
                }
            }
        }

        private void ReadAxis(HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base i, int j, bool[] k, int[] l)
        {
            // A map that lists more axes than AxisCount throws. A map that lists fewer leaves the
            // remaining slots untouched.
            if (j >= AxisCount) throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
            axisValues[j] = ReadAxisValue(i, k, l);
            if (!hasNonZeroInput && axisValues[j] != 0f)
            {
                hasNonZeroInput = true;
            }
        }

        private void ReadButton(HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base i, int j, bool[] k, int[] l)
        {
            // A map that lists more buttons than ButtonCount2 throws.
            if (j >= ButtonCount2) throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            buttonStates[j] = IsButtonActive(i, k, l);
            if (!hasNonZeroInput && buttonStates[j])
            {
                hasNonZeroInput = true;
            }
        }
    }
}
