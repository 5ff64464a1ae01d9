/*
 * Represents one DirectInput joystick: it holds its identity data, its ids and its latest axis and
 * button values. InitializeHardware derives the counts, loads the hardware map, sizes the value
 * arrays and takes a first reading, so it must run before Update, FillData or CopyStateFrom.
 * Update reads the ButtonSampler into the arrays, and FillData copies them out to Rewired.
 * CompareIdentity and CopyStateFrom let the assignment code in DirectInputManager recognise a
 * device that was seen before and carry its ids over.
 */
using UnityEngine;
using System;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Internal;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Platforms.Windows;

internal partial class DirectInputManager {

    private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic {

        // ################# BEGIN Controller Properties ###########################

        // reference
        public readonly ButtonSampler DeviceState;

        // managed properties
        private int rewiredIdValue;
        /// <summary>
        /// Backing field for inputManagerId; -1 means no id has been assigned yet.
        /// </summary>
        private int SortIndex;

        // data properties
        public Guid TypeGuid;
        public string hardwareName;

        public IControllerDescriptor descriptor;
        public HardwareMapSource DeviceType;
        public string InstanceName;
        public string DefaultDeviceName;
        public int ProductId;

        // devInfo
        public Guid instanceGuidValue;
        public Guid DeviceGuid;
        /// <summary>
        /// Compared in CompareIdentity to recognise the same model when instanceGuid differs.
        /// </summary>
        public Guid hashedGuid; // a guid formed from a hash of the device name and device guid
        public int Priority;
        public bool IsBluetooth;
        public string BluetoothName;
        public string MatchTag;
        public int AxisCount;
        /// <summary>
        /// Button slots include eight per hat, set in InitializeHardware.
        /// </summary>
        public int ButtonCount;
        public int HardwareAxisCount;
        public int ButtonSourceLimit;
        public int HardwareHatCount;
        public bool IsXInputDevice;

        // extension
        public Rewired.Controller.Extension extensionData;

        private float[] AxisValues;
        private bool[] ButtonValues;

        private HardwareJoystickMap_InputManager HardwareMap; // hardware joystick map
        private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> HardwareMapFactory;

        /// <summary>
        /// True when the loaded hardware map has an empty type guid.
        /// </summary>
        private bool HasUnknownHats;

        private bool HasActiveInput; // has received input (for taking user input during calibration)

        private bool IsDisposed;

        [CustomObfuscation(rename = false)]
        public int rewiredId { get { return rewiredIdValue; } set { rewiredIdValue = value; } }
        [CustomObfuscation(rename = false)]
        public int inputManagerId { get { return SortIndex; } set { SortIndex = value; } }

        /// <summary>
        /// Falls back from the hardware map's name, first to BluetoothName for Bluetooth devices
        /// when it is not empty, then to DefaultDeviceName.
        /// </summary>
        [CustomObfuscation(rename = false)]
        public string name { get { return (hardwareName != "Unknown Controller") ? hardwareName : ((this.IsBluetooth && !string.IsNullOrEmpty(BluetoothName)) ? BluetoothName : DefaultDeviceName); } }

        /// <summary>
        /// Null until an inputManagerId has been assigned.
        /// </summary>
        [CustomObfuscation(rename = false)]
        public long? systemId { get { return SortIndex >= 0 ? (long?)SortIndex : null; } }

        [CustomObfuscation(rename = false)]
        public int unityId { get { return 0; } }

        [CustomObfuscation(rename = false)]
        public Rewired.Controller.Extension extension { get { return extensionData; } }

        [CustomObfuscation(rename = false)]
        public Guid instanceGuid { get { return instanceGuidValue; } }

        [CustomObfuscation(rename = false)]
        public Guid persistentGuid { get { return this.instanceGuid; } }

        [CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex) {
        }

        [CustomObfuscation(rename = false)]
        public void StopVibration() {
        }
        // ################# END Controller Properties ##########################

        public JoystickDevice(ButtonSampler platformJoystick, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> tryGetMap) {
            this.DeviceState = platformJoystick;
            this.HardwareMapFactory = tryGetMap;

            // -1 in both ids marks the device as unassigned; the assignment passes look for
            // inputManagerId below zero.
            this.SortIndex = -1;
            this.rewiredIdValue = -1;
        }

        public void InitializeHardware() {
            // Devices with the same default name and device guid get the same hash, which allows a
            // near match across instances.
            this.hashedGuid = MiscTools.CreateGuidHashSHA1(this.DefaultDeviceName + this.DeviceGuid.ToString());
            this.AxisCount = this.HardwareAxisCount;
            // Example: 12 buttons and 1 hat give 12 + 8 = 20 button slots.
            this.ButtonCount = this.ButtonSourceLimit + this.HardwareHatCount * 8; // 8 buttons per POV

            // TypeGuid and hardwareName are read from HardwareMap after this call runs.
            this.LoadHardwareMap();
            this.TypeGuid = this.HardwareMap.hardwareMapIdentifier.guid;
            this.hardwareName = this.HardwareMap.controllerName;
            this.HasUnknownHats = (this.TypeGuid == Guid.Empty) ? true : false;

            // Allocate arrays
            this.AxisValues = new float[AxisCount];
            this.ButtonValues = new bool[ButtonCount];

            // The sampler is started and the arrays are sized before the first Update below fills
            // them.
            DeviceState.Start();

            this.Update();
        }

        /// <summary>
        /// Takes over the other device's ids, input values and sampler state. Both devices must
        /// already have their arrays allocated, and a null argument changes nothing.
        /// </summary>
        public void CopyStateFrom(JoystickDevice c) {
            if(c == null) return;
            this.SortIndex = c.SortIndex;
            this.rewiredIdValue = c.rewiredIdValue;

            // replace values in existing arrays
            for(int i = 0; i < MathTools.Min(this.ButtonValues.Length, c.ButtonValues.Length); i++) {
                // Only the overlapping prefix is copied; with 20 and 16 buttons, the first 16 are
                // copied and the rest keep their values.
                this.ButtonValues[i] = c.ButtonValues[i];
            }
            for(int i = 0; i < MathTools.Min(this.AxisValues.Length, c.AxisValues.Length); i++) {
                this.AxisValues[i] = c.AxisValues[i];
            }

            this.HasActiveInput = c.HasActiveInput;

            // The sampler state is imported last, after the managed values.
            DeviceState.ImportFrom(c.DeviceState);
        }

        [CustomObfuscation(rename=false)]
        public void Update() {
            // The sampler is advanced first so the button and hat arrays read below hold this
            // frame's data.
            this.DeviceState.ApplyUpdateLoop();

            bool[] rawButtons = this.DeviceState.ButtonStates;
            int[] rawAxes = this.DeviceState.Axis.HatValues;

            this.UpdateAxes(rawButtons, rawAxes);
            this.UpdateButtons(rawButtons, rawAxes);

            // Frame flags are cleared only after both axes and buttons have read them.
            this.DeviceState.ClearFrameFlags();
        }

        [CustomObfuscation(rename = false)]
        public void FillData(ControllerDataUpdater dataUpdater) {
            // Throws unless the updater was sized for exactly this device's axis and button
            // counts; otherwise it copies both arrays index for index.
            if(this.AxisCount != dataUpdater.axisCount || this.ButtonCount != dataUpdater.buttonCount)
                throw new System.Exception("This controller signature does not match the data object!");
            // Axis
            for(int i = 0; i < this.AxisCount; i++) {
                dataUpdater.axisValues[i] = this.AxisValues[i];
            }

            // Buttons
            for(int i = 0; i < this.ButtonCount; i++) {
                dataUpdater.buttonValues[i] = this.ButtonValues[i];
            }
            // Only ever sets hasReceivedInput; it is never cleared here.
            if(this.HasActiveInput && !dataUpdater.hasReceivedInput) dataUpdater.hasReceivedInput = true;
        }

        /// <summary>
        /// Scores 2 for a matching rewiredId, checked before the hardware shape. Otherwise axis,
        /// button and hat counts must all match. Then a matching instanceGuid scores 2, a matching
        /// hashedGuid scores 1, and anything else scores 0.
        /// </summary>
        public int CompareIdentity(JoystickDevice c2) {
            if(c2.rewiredIdValue == this.rewiredIdValue) return 2; // exact match because the rewiredId matches
            if(this.HardwareAxisCount != c2.HardwareAxisCount) return 0;
            if(this.ButtonSourceLimit != c2.ButtonSourceLimit) return 0;
            if(this.HardwareHatCount != c2.HardwareHatCount) return 0;
            if(c2.instanceGuid == this.instanceGuid) return 2; // exact match because the instanceGuid matches
            if(c2.hashedGuid == this.hashedGuid) return 1; // near match because definition matches but instanceGuid does not
            return 0; // no match - not the same object
        }

        /// <summary>
        /// Builds a fresh info object filled by FillHardwareInfo.
        /// </summary>
        private BridgedControllerHWInfo CreateHardwareInfo() {
            BridgedControllerHWInfo info = new BridgedControllerHWInfo();
            this.FillHardwareInfo(info);
            return info;
        }

        [CustomObfuscation(rename = false)]
        public BridgedController ToBridgedController() {
            BridgedController info = new BridgedController();
            this.FillControllerInfo(info);
            return info;
        }

        [CustomObfuscation(rename=false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() {
            // The event carries only the rewiredId, which identifies the device to the listener.
            return new ControllerDisconnectedEventArgs(this.rewiredIdValue);
        }

        /// <summary>
        /// Any exception from polling is turned into a false result.
        /// </summary>
        public bool TryPollHardware() {
            try {
                this.DeviceState.Host.Poll();
                return true;
            } catch {
                return false;
            }
        }

        public void ReleaseHardware() {
            try {
                if(this.DeviceState.Host != null) this.DeviceState.Host.Unacquire(); // release joystick to device to expose hidden access by other apps
            } catch {
                // Joystick may have been disposed already while Update thread is still running and attempts to access a null object. Just ignore in that case.
            }
        }

        public void StartHardware() {
            try {
                if(this.DeviceState.Host != null) this.DeviceState.Host.Acquire(); // acquire joystick to prevent hidden access by other apps
            } catch {
                // Joystick may have been disposed already while Update thread is still running and attempts to access a null object. Just ignore in that case.
            }
        }
    }
}
