/*
 * Tracks attached game controllers through DirectInput and turns each one's raw state into axis
 * and button arrays laid out by a hardware map. Each DeviceIdentity is built around a data source
 * and a map factory, then needs Initialize3 to load its map, size its arrays, enable the source
 * and take a first reading. After that, Update refreshes the cached values and FillData copies
 * them into a ControllerDataUpdater. HasDeviceChanged detects changes in attached devices;
 * CompareIdentity and CopyFrom let a newly enumerated device keep the ids and values of a matching
 * earlier one; ReleaseRemovedJoysticks disposes earlier devices that were not kept.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Rewired;
using Rewired.Interfaces;
using Rewired.Data.Mapping;
using Rewired.Libraries.SharpDX.DirectInput;

internal partial class DirectInputManager : PlatformInputManager, IDirectInputManager {

    /// <summary>
    /// Queried in HasDeviceChanged for the number of attached game controllers.
    /// </summary>
    private DirectInput directInput;
    /// <summary>
    /// HasDeviceChanged consults the change monitor only while this is above zero.
    /// </summary>
    private int connectedCount;
    /// <summary>
    /// Last attached count seen by HasDeviceChanged, so a change reports true only once.
    /// </summary>
    private int lastDeviceCount;
    /// <summary>
    /// Second change signal, checked when the attached count alone has not changed.
    /// </summary>
    private DeviceChangeMonitor counter;

    private partial class DeviceIdentity : IInputManagerJoystick, IInputManagerJoystickPublic {
        /// <summary>
        /// Both ids start at -1 in the constructor, meaning not yet assigned.
        /// </summary>
        private int rewiredIdValue;
        private int inputManagerIdValue;
        public Guid ControllerTypeGuid;
        public string controllerName;

        [CustomObfuscation(rename = false)]
        public int rewiredId {
            get { return rewiredIdValue; }
            set { rewiredIdValue = value; }
        }

        [CustomObfuscation(rename = false)]
        public int inputManagerId {
            get { return inputManagerIdValue; }
            set { inputManagerIdValue = value; }
        }

        /// <summary>
        /// Uses the map's controller name unless it is "Unknown Controller"; then a Bluetooth
        /// device uses its non-empty BluetoothName, and everything else falls back to ProductName.
        /// </summary>
        [CustomObfuscation(rename = false)]
        public string name => (controllerName != "Unknown Controller")
              ? controllerName
              : (
                IsBluetooth ?
                (!string.IsNullOrEmpty(BluetoothName) ? BluetoothName : ProductName)
                : ProductName
        );

        /// <summary>
        /// Null while the id is negative, so a device still at the constructor's -1 reports no
        /// system id.
        /// </summary>
        [CustomObfuscation(rename = false)]
        public long? systemId => inputManagerIdValue >= 0 ? (long?) inputManagerIdValue : null;

        [CustomObfuscation(rename = false)]
        public int unityId => 0;

        [CustomObfuscation(rename = false)]
        public Controller.Extension extension => null;

        public Guid PidVidKey;
        public Guid rawInstanceGuid;

        [CustomObfuscation(rename = false)]
        public Guid instanceGuid => rawInstanceGuid;

        /// <summary>
        /// Returns the instance guid, so it stays the same only as long as rawInstanceGuid does.
        /// </summary>
        [CustomObfuscation(rename = false)]
        public Guid persistentGuid => instanceGuid;

        /// <summary>
        /// Set in Initialize3 from ProductName plus PidVidKey, so two units of the same model share
        /// it; CompareIdentity treats it as a weaker match than instanceGuid.
        /// </summary>
        public Guid identityHash;

        public readonly DataUpdaterSource InputBuffer;
        public DeviceEntry hardwareInfo;
        public DeviceTypeCode Kind;

        public string InstanceName;
        public string ProductName;
        public int hardwareVersion;

        public bool IsBluetooth;
        public string BluetoothName;
        public string DefinitionTag;
        public int ProductId;

        public int AxisCount;
        /// <summary>
        /// Logical button count: each hat adds 8 buttons, so 12 buttons and 1 hat give 20.
        /// </summary>
        public int ButtonCount2;
        public int HardwareAxisCount;
        public int ButtonCount;
        public int HatCount;

        /// <summary>
        /// Both arrays are null until Initialize3, so CopyFrom, FillData and Update need it to have
        /// run.
        /// </summary>
        private float[] axisValues;
        private bool[] buttonStates;

        /// <summary>
        /// Set by LoadHardwareMap; Initialize3 reads it right after that call, and ReadAxes and
        /// ReadButtons read it on every Update.
        /// </summary>
        private HardwareJoystickMap_InputManager HardwareMap;

        public bool IsXInputDevice;

        private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareMapFactory;
        private bool hasEmptyMapGuid;
        /// <summary>
        /// Latches true once any axis reads nonzero or any button reads pressed; only CopyFrom can
        /// set it back.
        /// </summary>
        private bool hasReceivedInput;
        private bool IsDisposed;

        /// <summary>
        /// ProductName, PidVidKey and the hardware counts must be filled in before Initialize3,
        /// which uses them.
        /// </summary>
        public DeviceIdentity(DataUpdaterSource sourceJoystick, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager) {
            this.InputBuffer = sourceJoystick;
            this.hardwareMapFactory = getHardwareJoystickMap_InputManager;
            this.inputManagerIdValue = -1;
            this.rewiredIdValue = -1;
        }

        /// <summary>
        /// The order matters: the hash needs ProductName and PidVidKey, the counts must be set
        /// before the arrays are sized, the map must load before its guid and name are read, and
        /// the source is enabled before the first Update so that initial values are captured.
        /// </summary>
        public void Initialize3() {
            this.identityHash = Rewired.Utils.MiscTools.CreateGuidHashSHA1(this.ProductName + this.PidVidKey);
            this.AxisCount = HardwareAxisCount;
            this.ButtonCount2 = ButtonCount + HatCount * 8;
            this.LoadHardwareMap();
            this.ControllerTypeGuid = this.HardwareMap.hardwareMapIdentifier.guid;
            this.controllerName = this.HardwareMap.controllerName;
            this.hasEmptyMapGuid = this.ControllerTypeGuid == Guid.Empty;
            this.axisValues = new float[this.AxisCount];
            this.buttonStates = new bool[this.ButtonCount2];
            this.InputBuffer.Enable();
            this.Update();
        }

        /// <summary>
        /// A null argument is ignored. Only the overlapping prefix of each array is copied, so a
        /// 6-axis source into a 4-axis target copies 4 values. Both objects must already be
        /// initialized.
        /// </summary>
        public void CopyFrom(DeviceIdentity a) {
            if(a == null) { return; }
            this.inputManagerIdValue = a.inputManagerIdValue;
            this.rewiredIdValue = a.rewiredIdValue;
            for(int i = 0; i < Rewired.Utils.MathTools.Min(this.axisValues.Length, a.axisValues.Length); i++) {
                this.axisValues[i] = a.axisValues[i];
            }
            for(int i = 0; i < Rewired.Utils.MathTools.Min(this.buttonStates.Length, a.buttonStates.Length); i++) {
                this.buttonStates[i] = a.buttonStates[i];
            }
            this.hasReceivedInput = a.hasReceivedInput;
            this.InputBuffer.CopyFrom(a.InputBuffer);
        }

        [CustomObfuscation(rename = false)]
        public void Update() {
            this.InputBuffer.ApplyUpdateLoop();
            bool[] n = this.InputBuffer.CurrentButtonStates;
            int[] o = this.InputBuffer.ProcessorAccess.ButtonWords;
            this.ReadAxes(n, o);
            this.ReadButtons(n, o);
            this.InputBuffer.ClearFrameFlags();
        }

        [CustomObfuscation(rename = false)]
        public void FillData(ControllerDataUpdater dataUpdater) {
            if (this.AxisCount != dataUpdater.axisCount) {
                throw new Exception("This controller signature does not match the data object!");
            }
            if (this.ButtonCount2 != dataUpdater.buttonCount) {
                throw new Exception("This controller signature does not match the data object!");
            }
            for(int i = 0; i < this.AxisCount; i++) {
                dataUpdater.axisValues[i] = this.axisValues[i];
            }
            for(int i = 0; i < this.ButtonCount2; i++) {
                dataUpdater.buttonValues[i] = this.buttonStates[i];
            }
            if(this.hasReceivedInput && !dataUpdater.hasReceivedInput) {
                dataUpdater.hasReceivedInput = true;
            }
        }

        /// <summary>
        /// Returns 2 for a sure match, 1 for a likely one and 0 for none. An equal rewired id wins
        /// before the layout check; otherwise the axis, button and hat counts must match, then the
        /// instance guid gives 2 and the product hash gives 1. For example, two identical pads with
        /// different instance guids score 1.
        /// </summary>
        public int CompareIdentity(DeviceIdentity a) {
            if (a.rewiredIdValue == this.rewiredIdValue) {
                return 2;
            }
            if (this.HardwareAxisCount != a.HardwareAxisCount) {
                return 0;
            }
            if (this.ButtonCount != a.ButtonCount) {
                return 0;
            }
            if (this.HatCount != a.HatCount) {
                return 0;
            }
            if (a.instanceGuid == this.instanceGuid) {
                return 2;
            }
            if (a.identityHash == this.identityHash) {
                return 1;
            }
            return 0;
        }

        private BridgedControllerHWInfo CreateHardwareInfo() {
            var t = new BridgedControllerHWInfo();
            this.PopulateHardwareInfo(t);
            return t;
        }

        [CustomObfuscation(rename = false)]
        public BridgedController ToBridgedController() {
            BridgedController result = new BridgedController();
            this.PopulateControllerInfo(result);
            return result;
        }

        [CustomObfuscation(rename = false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs() {
            // Carries rewiredIdValue, which is -1 if no id was ever assigned.
            return new ControllerDisconnectedEventArgs(this.rewiredIdValue);
        }

        [CustomObfuscation(rename = false)]
        public void SetVibration(float amount, int motorIndex) {
        }

        [CustomObfuscation(rename = false)]
        public void StopVibration() {
        }

        /// <summary>
        /// Any exception gives false, including the one raised when Host is null, since Host is not
        /// checked here.
        /// </summary>
        public bool TryActivate() {
            try
            {
                this.InputBuffer.Host.Activate();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A null Host does nothing, and exceptions from Disable are swallowed.
        /// </summary>
        public void TryDisableSource() {
            try
            {
                if(this.InputBuffer.Host != null)
                {
                    this.InputBuffer.Host.Disable();
                }
            }
            catch
            {
            }
        }

        public void TryEnableSource() {
            try
            {
                if(this.InputBuffer.Host != null)
                {
                    this.InputBuffer.Host.Enable();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The map's platform selects the axis list; the position in that list is the slot in
        /// axisValues. Platforms other than RawInput and DirectInput, or a null list, leave the
        /// previous values in place.
        /// </summary>
        private void ReadAxes(bool[] a, int[] b) {
            if (this.AxisCount <= 0) { return; }
            switch (this.HardwareMap.map.platform) {
                case InputPlatform.RawInput:
                    var u_1 = (HardwareJoystickMap.Platform_RawInput_Base)this.HardwareMap.map;
                    var v_1 = u_1.Axes_orig;
                    if (v_1 == null) { return; }
                    for (int i_1 = 0; i_1 < v_1.Length; i_1++) {
                        this.ReadAxis(v_1[i_1], i_1, a, b);
                    }
                    break;

                case InputPlatform.DirectInput:
                    var u_2 = (HardwareJoystickMap.Platform_DirectInput_Base)this.HardwareMap.map;
                    var v_2 = u_2.Axes_orig;
                    if (v_2 == null) { return; }
                    for (int i_2 = 0; i_2 < v_2.Length; i_2++) {
                        this.ReadAxis(v_2[i_2], i_2, a, b);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Same selection as ReadAxes, for buttons mapped into buttonStates.
        /// </summary>
        private void ReadButtons(bool[] a, int[] b) {
            if (this.ButtonCount2 <= 0) { return; }

            switch (this.HardwareMap.map.platform) {
                case InputPlatform.RawInput:
                    var u_1 = (HardwareJoystickMap.Platform_RawInput_Base)this.HardwareMap.map;
                    var v_1 = u_1.Buttons_orig;
                    if (v_1 == null) { return; }
                    for(int i = 0; i < v_1.Length; i++) {
                        ReadButton(v_1[i], i, a, b);
                    }
                    break;
                case InputPlatform.DirectInput:
                    var u_2 = (HardwareJoystickMap.Platform_DirectInput_Base)this.HardwareMap.map;
                    var v_2 = u_2.Buttons_orig;
                    if (v_2 == null) { return; }
                    for (int i = 0; i < v_2.Length; i++) {
                        ReadButton(v_2[i], i, a, b);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Throws when the map lists more axes than the device has: with 7 mapped and AxisCount 6,
        /// index 6 throws.
        /// </summary>
        private void ReadAxis(HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base a, int b, bool[] o, int[] r) {
            if(b >= this.AxisCount) {
                throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
            }
            this.axisValues[b] = this.ReadAxisValue(a, o, r);
            if(!this.hasReceivedInput) {
                this.hasReceivedInput = this.axisValues[b] != 0f;
            }
        }

        /// <summary>
        /// Throws when the map lists more buttons than ButtonCount2; a pressed button sets the
        /// received-input latch.
        /// </summary>
        private void ReadButton(HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base a, int b, bool[] o, int[] r) {
            if(b >= this.ButtonCount2) {
                throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            }
            this.buttonStates[b] = this.IsButtonPressed(a, o, r);
            if(!this.hasReceivedInput) {
                this.hasReceivedInput = this.buttonStates[b];
            }
        }
    }

    /// <summary>
    /// A different attached count returns true and stores the new count, so going from 2 to 3
    /// reports once; the next call with 3 falls through to the monitor.
    /// </summary>
    private bool HasDeviceChanged() {
        int a = this.directInput.GetDeviceCount(DeviceTypeFilter.GameControl, DeviceScope.AttachedOnly);
        if (this.lastDeviceCount != a) {
            this.lastDeviceCount = a;
            return true;
        }
        if (this.connectedCount > 0 && this.counter.HasChanged()) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Disposes each non-null entry of the earlier list b that the current list a does not contain
    /// according to List.Contains. A null a disposes all of b, and a null b does nothing.
    /// </summary>
    private void ReleaseRemovedJoysticks(List<DeviceIdentity> a, List<DeviceIdentity> b) {
        if(b == null) { return; }
        for(int i = 0; i < b.Count; i++) {
            if(b[i] == null) { continue; }
            if(a != null && a.Contains(b[i])) { continue; }
            b[i].Dispose3();
        }
    }

    /// <summary>
    /// Because of the Conditional attribute, calls to this method and the evaluation of their
    /// arguments are removed from builds without DEBUGTHIS.
    /// </summary>
    [Conditional("DEBUGTHIS")]
    private void LogDebug(string logThis) {
        Logger.Log(logThis);
    }

    /// <summary>
    /// Returns whatever EnumerateDevices produces.
    /// </summary>
    private List<DeviceInfo> GetJoysticks() {
        return this.EnumerateDevices();
    }
}
