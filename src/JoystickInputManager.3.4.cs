/*
 * Wraps one DirectInput or RawInput device source in a joystick object, and adds manager helpers
 * that compare device lists, raise connect and disconnect events and dispose of removed entries.
 * Initialize derives the counts, loads the default hardware map, sizes the axis and button
 * buffers, enables the source and runs one Update. Update refreshes the source, then walks the
 * map's axis and button lists to fill AxisValues and ButtonStates. FillData copies those buffers
 * into a data updater whose counts must match exactly. GetMatchScore and CopyStateFrom let a new
 * instance take over ids and state from an older instance of the same device.
 */
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Libraries.SharpDX.DirectInput;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IDirectInputManager
{
    private partial class ControllerMapRequest : IInputManagerJoystick, IInputManagerJoystickPublic
    {
        /// <summary>
        /// Starts at -1 in the constructor. It is exposed as rewiredId, carried over by
        /// CopyStateFrom, compared first in GetMatchScore and sent in the disconnect event args.
        /// </summary>
        private int rewiredIdValue;

        /// <summary>
        /// Starts at -1 and backs both inputManagerId and systemId. Any negative value makes
        /// systemId return null.
        /// </summary>
        private int SortIndex;

        public Guid ControllerTypeGuid;

        public string ControllerName;

        /// <summary>
        /// Assigned once in the constructor. Every read, copy and Acquire/Start/Stop call goes
        /// through this source.
        /// </summary>
        public readonly DeviceInputSource EventQueue;

        public DeviceInstance Layout;

        public DeviceKind HardwareKind;

        public string InstanceName;

        public string ProductName;

        public int ProductId;

        public Guid DeviceInstanceGuid;

        public Guid PidVidGuid;

        /// <summary>
        /// Set in Initialize from ProductName plus PidVidGuid. GetMatchScore uses it as the weaker
        /// match, scoring 1, when the instance guids differ.
        /// </summary>
        public Guid PersistenceHash;

        public int DeviceIndex;

        public bool IsBluetoothDevice;

        public string BluetoothDeviceName;

        public string DefinitionMatchTag;

        public int AxisCount;

        /// <summary>
        /// Logical button count: physical buttons plus eight slots per hat. This is the length of
        /// ButtonStates and the count FillData checks against.
        /// </summary>
        public int ButtonCount2;

        public int HardwareAxisCount;

        public int ButtonCount;

        public int HardwareHatCount;

        public bool IsXInputDevice;

        /// <summary>
        /// Sized to AxisCount in Initialize. It stays null until then, so Update, FillData and
        /// CopyStateFrom need Initialize to have run.
        /// </summary>
        private float[] AxisValues;

        private bool[] ButtonStates;

        private Rewired.HardwareJoystickMap_InputManager DefaultHardwareMap;

        private Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> HardwareMapFactory;

        private bool HasUnknownHats;

        /// <summary>
        /// A latch. ReadAxis or ReadButton sets it on the first nonzero axis or pressed button, and
        /// nothing shown clears it except copying it in CopyStateFrom.
        /// </summary>
        private bool needsRemap;

        private bool IsDisposed;

        [global::Rewired.CustomObfuscation(rename = (false))]
        public int rewiredId
        {
            get
            {
                return this.rewiredIdValue;
            }
            set
            {
                this.rewiredIdValue = value;
            }
        }

        [global::Rewired.CustomObfuscation(rename = (false))]
        public int inputManagerId
        {
            get
            {
                return this.SortIndex;
            }
            set
            {
                this.SortIndex = value;
            }
        }

        [global::Rewired.CustomObfuscation(rename = (false))]
        public string name
        {
            get
            {
                // Prefers the name from the hardware map. For the "Unknown Controller" name it
                // falls back to a non-empty Bluetooth name on Bluetooth devices, and otherwise to
                // ProductName.
                if (this.ControllerName != "Unknown Controller")
                {
                    return this.ControllerName;
                }
                if (this.IsBluetoothDevice && !string.IsNullOrEmpty(this.BluetoothDeviceName))
                {
                    return this.BluetoothDeviceName;
                }
                return this.ProductName;
            }
        }

        [global::Rewired.CustomObfuscation(rename = (false))]
        public long? systemId
        {
            get
            {
                if (this.SortIndex < 0)
                {
                    return (long?)null;
                }
                return new long?((long)this.SortIndex);
            }
        }

        [global::Rewired.CustomObfuscation(rename = (false))]
        public int unityId
        {
            get
            {
                return 0;
            }
        }

        [global::Rewired.CustomObfuscation(rename = (false))]
        public Rewired.Controller.Extension extension
        {
            get
            {
                return null;
            }
        }

        [global::Rewired.CustomObfuscation(rename = (false))]
        public Guid instanceGuid
        {
            get
            {
                return this.DeviceInstanceGuid;
            }
        }

        [global::Rewired.CustomObfuscation(rename = (false))]
        public Guid persistentGuid
        {
            // Returns instanceGuid, so the persistent and instance guids are always equal here.
            get
            {
                return this.instanceGuid;
            }
        }

        [global::Rewired.CustomObfuscation(rename = (false))]
        public void SetVibration(float amount, int motorIndex)
        {
        }

        [global::Rewired.CustomObfuscation(rename = (false))]
        public void StopVibration()
        {
        }

        /// <summary>
        /// Only stores the source and the map factory. The caller must set the descriptive fields
        /// such as ProductName, PidVidGuid and the hardware counts before calling Initialize,
        /// because Initialize derives everything else from them.
        /// </summary>
        public ControllerMapRequest(DeviceInputSource sourceJoystick, Func<Rewired.BridgedControllerHWInfo, Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager)
        {
            this.EventQueue = sourceJoystick;
            this.HardwareMapFactory = getHardwareJoystickMap_InputManager;
            this.SortIndex = -1;
            this.rewiredIdValue = -1;
        }

        public void Initialize()
        {
            this.PersistenceHash = Rewired.Utils.MiscTools.CreateGuidHashSHA1(this.ProductName + this.PidVidGuid);
            this.AxisCount = this.HardwareAxisCount;
            // Example: 12 buttons and 1 hat give 12 + 1 * 8 = 20 button slots.
            this.ButtonCount2 = this.ButtonCount + this.HardwareHatCount * 8;
            this.LoadDefaultHardwareMap();
            // Both the type guid and the display name come from the default map that the previous
            // line loaded, so LoadDefaultHardwareMap must run first.
            this.ControllerTypeGuid = this.DefaultHardwareMap.hardwareMapIdentifier.guid;
            this.ControllerName = this.DefaultHardwareMap.controllerName;
            // An empty type guid from the map marks this flag.
            this.HasUnknownHats = this.ControllerTypeGuid == Guid.Empty;
            this.AxisValues = new float[this.AxisCount];
            this.ButtonStates = new bool[this.ButtonCount2];
            // The source is enabled before the first Update, so the buffers hold real state as
            // soon as Initialize returns.
            this.EventQueue.Enable();
            this.Update();
        }

        /// <summary>
        /// A null argument leaves this instance unchanged. Both instances must already be
        /// initialized, since their arrays are read directly.
        /// </summary>
        public void CopyStateFrom(ControllerMapRequest currentJoystick)
        {
            if (currentJoystick == null)
            {
                return;
            }
            this.rewiredIdValue = currentJoystick.rewiredIdValue;
            this.SortIndex = currentJoystick.SortIndex;
            // Copies only up to the shorter length. Example: 6 axes here and 4 in the old instance
            // copies indexes 0 to 3 and leaves 4 and 5 as they were.
            for (int i = 0; i < Rewired.Utils.MathTools.Min(this.AxisValues.Length, currentJoystick.AxisValues.Length); i++)
            {
                this.AxisValues[i] = currentJoystick.AxisValues[i];
            }
            for (int j = 0; j < Rewired.Utils.MathTools.Min(this.ButtonStates.Length, currentJoystick.ButtonStates.Length); j++)
            {
                this.ButtonStates[j] = currentJoystick.ButtonStates[j];
            }
            this.needsRemap = currentJoystick.needsRemap;
            this.EventQueue.CopyFrom(currentJoystick.EventQueue);
        }

        [global::Rewired.CustomObfuscation(rename = (false))]
        public void Update()
        {
            // Refresh comes first so the button and hat arrays read below reflect this frame.
            // ClearFrameFlags comes last, after both copy passes have consumed them.
            this.EventQueue.Refresh();
            bool[] buttonValuesArray = this.EventQueue.EffectiveButtonValues;
            int[] hatValuesArray = this.EventQueue.ValueCacheView.HatValues;
            this.CopyAxisValues(buttonValuesArray, hatValuesArray);
            this.CopyButtonValues(buttonValuesArray, hatValuesArray);
            this.EventQueue.ClearFrameFlags();
        }

        [global::Rewired.CustomObfuscation(rename = (false))]
        public void FillData(Rewired.ControllerDataUpdater dataUpdater)
        {
            // Any count mismatch throws before anything is written, so the updater is never partly
            // filled.
            if (this.AxisCount != dataUpdater.axisCount)
            {
                throw new Exception("This controller signature does not match the data object!");
            }
            if (this.ButtonCount2 != dataUpdater.buttonCount)
            {
                throw new Exception("This controller signature does not match the data object!");
            }
            for (int i = 0; i < this.AxisCount; i++)
            {
                dataUpdater.axisValues[i] = this.AxisValues[i];
            }
            for (int j = 0; j < this.ButtonCount2; j++)
            {
                dataUpdater.buttonValues[j] = this.ButtonStates[j];
            }
            // hasReceivedInput is only ever set to true here, never cleared.
            if (this.needsRemap)
            {
                dataUpdater.hasReceivedInput = true;
            }
        }

        /// <summary>
        /// Scores 2 for the same rewired id, checked before the layout so differing counts still
        /// match. Otherwise it scores 0 if the axis, button or hat counts differ, 2 for the same
        /// instance guid, 1 for the same persistence hash, and 0 for anything else.
        /// </summary>
        public int GetMatchScore(ControllerMapRequest obj)
        {
            if (obj.rewiredIdValue == this.rewiredIdValue)
            {
                return 2;
            }
            if (this.HardwareAxisCount != obj.HardwareAxisCount || this.ButtonCount != obj.ButtonCount || this.HardwareHatCount != obj.HardwareHatCount)
            {
                return 0;
            }
            if (obj.instanceGuid == this.instanceGuid)
            {
                return 2;
            }
            if (obj.PersistenceHash == this.PersistenceHash)
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Fills a new hardware-info object through PopulateHardwareInfo.
        /// </summary>
        private Rewired.BridgedControllerHWInfo CreateHardwareInfo()
        {
            Rewired.BridgedControllerHWInfo bridgedControllerHWInfo = new Rewired.BridgedControllerHWInfo();
            PopulateHardwareInfo(bridgedControllerHWInfo);
            return bridgedControllerHWInfo;
        }

        [global::Rewired.CustomObfuscation(rename = (false))]
        public Rewired.BridgedController ToBridgedController()
        {
            Rewired.BridgedController bridgedController = new Rewired.BridgedController();
            PopulateControllerInfo(bridgedController);
            return bridgedController;
        }

        [global::Rewired.CustomObfuscation(rename = (false))]
        public Rewired.ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs()
        {
            return new Rewired.ControllerDisconnectedEventArgs(this.rewiredIdValue);
        }

        /// <summary>
        /// Any exception from Acquire is swallowed and reported as false. The caller only learns
        /// whether acquisition succeeded.
        /// </summary>
        public bool TryInitializeSource()
        {
            try
            {
                this.EventQueue.Device.Acquire();
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A null device is skipped, and any exception from starting it is swallowed.
        /// </summary>
        public void StartSource()
        {
            try
            {
                if (this.EventQueue.Device != null)
                {
                    this.EventQueue.Device.StartSource();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Mirrors StartSource: a null device is skipped and exceptions are swallowed.
        /// </summary>
        public void StopSource()
        {
            try
            {
                if (this.EventQueue.Device != null)
                {
                    this.EventQueue.Device.StopSource();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Branches on the default map's platform. Only DirectInput and RawInput maps are read, and
        /// for any other platform, or a null axis list, the axis buffer keeps its previous values.
        /// Each map axis fills the buffer slot at its own list position.
        /// </summary>
        private void CopyAxisValues(bool[] buttons, int[] povs)
        {
            if (this.AxisCount <= 0)
            {
                return;
            }
            Rewired.InputPlatform platform = this.DefaultHardwareMap.map.platform;
            if (platform != Rewired.InputPlatform.DirectInput)
            {
                if (platform == Rewired.InputPlatform.RawInput)
                {
                    Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base platform_RawInput_Base = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)this.DefaultHardwareMap.map;
                    Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base.Axis[] axes_orig = platform_RawInput_Base.Axes_orig;
                    if (axes_orig == null)
                    {
                        return;
                    }
                    for (int i = 0; i < axes_orig.Length; i++)
                    {
                        this.ReadAxis(axes_orig[i], i, buttons, povs);
                    }
                    return;
                }
            }
            else
            {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base platform_DirectInput_Base = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)this.DefaultHardwareMap.map;
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base.Axis[] axes_orig2 = platform_DirectInput_Base.Axes_orig;
                if (axes_orig2 != null)
                {
                    for (int j = 0; j < axes_orig2.Length; j++)
                    {
                        this.ReadAxis(axes_orig2[j], j, buttons, povs);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Same dispatch as CopyAxisValues, but over the map's button list into ButtonStates. A map
        /// axis or button can take its value from the source's buttons or hat values, so both
        /// arrays are passed through.
        /// </summary>
        private void CopyButtonValues(bool[] buttons, int[] povs)
        {
            if (this.ButtonCount2 <= 0)
            {
                return;
            }
            Rewired.InputPlatform platform = this.DefaultHardwareMap.map.platform;
            if (platform != Rewired.InputPlatform.DirectInput)
            {
                if (platform == Rewired.InputPlatform.RawInput)
                {
                    Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base platform_RawInput_Base = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)this.DefaultHardwareMap.map;
                    Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base.Button[] buttons_orig = platform_RawInput_Base.Buttons_orig;
                    if (buttons_orig == null)
                    {
                        return;
                    }
                    for (int i = 0; i < buttons_orig.Length; i++)
                    {
                        this.ReadButton(buttons_orig[i], i, buttons, povs);
                    }
                    return;
                }
            }
            else
            {
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base platform_DirectInput_Base = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)this.DefaultHardwareMap.map;
                Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base.Button[] buttons_orig2 = platform_DirectInput_Base.Buttons_orig;
                if (buttons_orig2 != null)
                {
                    for (int j = 0; j < buttons_orig2.Length; j++)
                    {
                        this.ReadButton(buttons_orig2[j], j, buttons, povs);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Throws when the map lists more axes than the device reports, rather than writing past
        /// AxisValues.
        /// </summary>
        private void ReadAxis(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base source, int index, bool[] buttons, int[] povs)
        {
            if (index >= this.AxisCount)
            {
                throw new Exception("Number of axes in hardware map does not match number of axes found in controller!");
            }
            this.AxisValues[index] = this.ReadAxisValue(source, buttons, povs);
            // Any axis that is not exactly 0 trips the latch. A centred axis that reads a small
            // offset would also set it.
            if (!this.needsRemap)
            {
                if (this.AxisValues[index] != 0f)
                {
                    this.needsRemap = true;
                }
            }
        }

        /// <summary>
        /// Throws when the map lists more buttons than ButtonCount2 allows. The value can come from
        /// a real button or from a hat slot.
        /// </summary>
        private void ReadButton(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base source, int index, bool[] buttons, int[] povs)
        {
            if (index >= this.ButtonCount2)
            {
                throw new Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            }
            this.ButtonStates[index] = this.IsButtonPressed(source, buttons, povs);
            if (!this.needsRemap && this.ButtonStates[index])
            {
                this.needsRemap = true;
            }
        }
    }

    private List<JoystickInputManager.DeviceInfo> GetJoystickDescriptors()
    {
        return this.BuildDeviceList();
    }

    /// <summary>
    /// Raises an event for each non-null entry in the first list that has no entry with the same
    /// instanceGuid in the second list. A null second list means every such entry raises. The
    /// caller picks the direction through argument order and isConnected, for example old-then-new
    /// with false to report removals. A null first list does nothing.
    /// </summary>
    private void SyncDeviceLists(List<JoystickInputManager.ControllerMapRequest> prevJoysticks, List<JoystickInputManager.ControllerMapRequest> currentJoysticks, bool isConnected)
    {
        if (prevJoysticks == null)
        {
            return;
        }
        int count = prevJoysticks.Count;
        int count2 = 0;
        if (currentJoysticks != null)
        {
            count2 = currentJoysticks.Count;
        }
        for (int i = 0; i < count; i++)
        {
            if (prevJoysticks[i] == null)
            {
                continue;
            }
            bool flag = false;
            if (currentJoysticks != null)
            {
                for (int j = 0; j < count2; j++)
                {
                    ControllerMapRequest controllerMapRequest = currentJoysticks[j];
                    if (controllerMapRequest != null && prevJoysticks[i].instanceGuid == controllerMapRequest.instanceGuid)
                    {
                        flag = true;
                        break;
                    }
                }
            }
            if (!flag)
            {
                this.RaiseDeviceEvent(prevJoysticks[i], isConnected);
            }
        }
    }

    /// <summary>
    /// Nothing happens when the matching event has no subscribers. A connect event builds a full
    /// BridgedController, and a disconnect event carries only the rewired id.
    /// </summary>
    private void RaiseDeviceEvent(JoystickInputManager.ControllerMapRequest joystick, bool isConnected)
    {
        if (isConnected)
        {
            if (this._DeviceConnectedEvent != null)
            {
                this._DeviceConnectedEvent(joystick.ToBridgedController());
            }
        }
        else if (this._DeviceDisconnectedEvent != null)
        {
            this._DeviceDisconnectedEvent(joystick.ToControllerDisconnectedEventArgs());
        }
    }

    /// <summary>
    /// Returns true and stores the new value when the count of attached game controllers differs
    /// from reconnectCount. Example: stored 2, now 3 returns true, and the next call that also sees
    /// 3 falls through. With lastDeviceCount at zero or below it returns false, and otherwise it
    /// defers to sharedState.HasChanged.
    /// </summary>
    private bool HasDeviceCountChanged()
    {
        int deviceCount = this.directInput.GetDeviceCount(DeviceClass.GameControl, DeviceEnumFlags.AttachedOnly);
        if (this.reconnectCount != deviceCount)
        {
            this.reconnectCount = deviceCount;
            return true;
        }
        if (this.lastDeviceCount <= 0)
        {
            return false;
        }
        return this.sharedState.HasChanged();
    }

    /// <summary>
    /// Unlike SyncDeviceLists, this takes the current list first and tests membership with
    /// List.Contains rather than by instanceGuid. Each non-null old entry not found in the current
    /// list, or every non-null old entry when that list is null, gets Dispose3.
    /// </summary>
    private void DisposeRemovedDevices(List<ControllerMapRequest> currentJoysticks, List<ControllerMapRequest> prevJoysticks)
    {
        if (prevJoysticks == null)
        {
            return;
        }
        for (int i = 0; i < prevJoysticks.Count; i++)
        {
            if (prevJoysticks[i] != null && (currentJoysticks == null || !currentJoysticks.Contains(prevJoysticks[i])))
            {
                prevJoysticks[i].Dispose3();
            }
        }
    }

    /// <summary>
    /// Because of the Conditional attribute, calls to this method are left out of builds that do
    /// not define DEBUGTHIS, and so are their argument expressions.
    /// </summary>
    [Conditional("DEBUGTHIS")]
    private void LogDebug(string s)
    {
        Rewired.Logger.Log(s);
    }
}
