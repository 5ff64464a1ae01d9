/*
 * Manages DirectInput joysticks. It enumerates devices, wraps each one in a DeviceIdentity backed
 * by a ButtonStateSync, and keeps a lock-guarded controllers list that data requests search by
 * inputManagerId. Initialize creates the device registry and a one-second real-time timer, then
 * does a first synchronous build. Each Update then advances a polling cycle: when the timer
 * expires it starts refreshGate, and refreshGate's result can set devicesChanged and restart the
 * timer. Connect and disconnect notifications also set devicesChanged and restart the timer. A
 * rebuild reuses the DirectInput device of any controller whose identity guid is already known.
 */
using Rewired;
using Rewired.Config;
using Rewired.Interfaces;
using Rewired.HID;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using System;
using System.Collections.Generic;

partial class JoystickInputManager : PlatformInputManager, IInputPlatform {
 const global::DeviceType defaultLoopKind = global::DeviceType.UfgTSFtjiTXCfnlzIAYvWwpSLyb;
 const DeviceFlags defaultSourceKind = DeviceFlags.coirkMCpkTnLlohIpvSFYikyAan;
 /// <summary>
 /// Passed to SetCooperativeLevel when a newly opened device is set up.
 /// </summary>
 nint windowHandle;
 Rewired.Libraries.SharpDX.DirectInput.DirectInput directInput;
 /// <summary>
 /// Replaced together with controllerCount under syncLock; readers only walk the first
 /// controllerCount entries.
 /// </summary>
 List<DeviceIdentity> controllers;
 int controllerCount;
 DeviceRegistry deviceWatcher;
 bool devicesChanged;
 /// <summary>
 /// When true, devices that DeviceFilter reports as XInput are skipped during enumeration.
 /// </summary>
 bool updateEnabled;
 UpdateLoopSetting updateLoopSetting;
 Action<int, ControllerDataUpdater> inputDataUpdateDelegate;
 PlatformInputManager primaryManager;
 TimerRealTime pollTimer;
 DeviceRefresher<bool> refreshGate;
 JoystickCounter joystickCounter;
 /// <summary>
 /// Number of Bluetooth controllers found in the last apply, reported to joystickCounter.
 /// </summary>
 int activeCount;
 DeviceRefresher<List<JoystickEntry>> joystickInfoLoader;
 readonly object syncLock;
 Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> hardwareMapFactory;
 Func<int> idGenerator;

 public bool UseXInput {
  set { this.updateEnabled = value; }
 }

 public JoystickInputManager(UpdateLoopSetting updateLoopSetting, bool useXInput, nint windowHandle, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<int> getNewJoystickId) {
  // Created before the try so that OnDestroy, called from the catch, can lock on it.
  syncLock = new object();
  try {
   this.updateLoopSetting = updateLoopSetting;
   this.updateEnabled = useXInput;
   this.windowHandle = windowHandle;
   this.hardwareMapFactory = getHardwareJoystickMap_InputManager;
   this.idGenerator = getNewJoystickId;
   this.primaryManager = this;
   this.directInput = new Rewired.Libraries.SharpDX.DirectInput.DirectInput();
   // Cached so GetInputDataUpdateDelegate hands out the same delegate instance every time.
   this.inputDataUpdateDelegate = this.UpdateControllerData;
   this.joystickCounter = new JoystickCounter();
   this.refreshGate = new DeviceRefresher<bool>(true, this.DeviceCountChanged);
   this.joystickInfoLoader = new DeviceRefresher<List<JoystickEntry>>(true, this.GetJoystickInfos);
   this.RefreshDeviceList();
  } catch(Exception ex) {
   // OnDestroy checks each field for null, so it can clean up after a partly finished constructor.
   OnDestroy();
   throw ex;
  }
 }

 [CustomObfuscation(rename=false)]
 override public int deviceCount {
  get {
   return this.controllerCount;
  }
 }

 [CustomObfuscation(rename=false)]
 override public PlatformInputManager primaryInputManager {
  get {
   return this.primaryManager;
  }
 }

 [CustomObfuscation(rename=false)]
 override public IInputSource inputSource {
  get {
   // A new wrapper is created on every read, all around the same DirectInput object.
   return new Rewired.InputSourceWrapper<Rewired.Libraries.SharpDX.DirectInput.DirectInput>(this.directInput);
  }
 }

 [CustomObfuscation(rename=false)]
 override public InputSource inputSourceType {
  get {
   return InputSource.RawInput;
  }
 }

 [CustomObfuscation(rename=false)]
 override public void Initialize() {
  deviceWatcher = new DeviceRegistry();
  // Update and the connect and disconnect handlers call pollTimer, so Initialize must run before
  // any of them.
  pollTimer = new TimerRealTime(1.0);
  pollTimer.Start();
  RebuildJoysticks();
 }

 [CustomObfuscation(rename=false)]
 override public void Update(UpdateLoopType updateLoop) {
  // The polling state is advanced first, so a finished refresh can flag changes before the
  // controllers are updated.
  RefreshPollingState();
  foWUSHSAZOWOTpspreAoYxCGLlC();
  UpdateControllers();
 }

 [CustomObfuscation(rename=false)]
 override public void OnDestroy() {
  // Null checks are needed because this also runs from the constructor's catch.
  if(this.joystickInfoLoader != null) {
   this.joystickInfoLoader.FioZRDdqGvjyTRRPiuigtsQwRpn();
  }
  if(this.refreshGate != null) {
   this.refreshGate.FioZRDdqGvjyTRRPiuigtsQwRpn();
  }
  if(this.controllers != null) {
   lock(this.syncLock) {
    for(int i = 0; i < this.controllers.Count; i++) {
     if(this.controllers[i] != null) {
      // Each controller is told its source detached before it is disposed.
      this.controllers[i].NotifySourceDetached();
      this.controllers[i].Dispose3();
     }
    }
   }
  }
 }

 [CustomObfuscation(rename=false)]
 override public Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate() {
  return this.inputDataUpdateDelegate;
 }

 [CustomObfuscation(rename=false)]
 override public void UpdateControllerData(int inputManagerId, ControllerDataUpdater data) {
     lock (this.syncLock) {
      // Linear search. The first match fills data and returns. With no controllers (count 0) the
      // loop is skipped and the error below is logged.
      for (int i = 0; i
       < controllerCount; i++) {
       if (this.controllers[i].inputManagerId
        == inputManagerId) {
        this.controllers[i].FillData(data);
        return;
       }
      }
     }
     Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
 }

 [CustomObfuscation(rename=false)]
 override public void SystemDeviceConnected() {
  // Restarting the timer delays the next refreshGate start by one full interval.
  this.devicesChanged = true;
  this.pollTimer.Start();
  if(this._SystemDeviceConnectedEvent != null) {
   this._SystemDeviceConnectedEvent.Invoke();
  }
 }

 [CustomObfuscation(rename=false)]
 override public void SystemDeviceDisconnected() {
  this.devicesChanged = true;
  this.pollTimer.Start();
  if(this._SystemDeviceDisconnectedEvent != null) {
   this._SystemDeviceDisconnectedEvent.Invoke();
  }
 }

 [CustomObfuscation(rename=false)]
 override public void SetUnityJoystickId(int joystickId, int unityJoystickId) {
  // Intentionally does nothing for this input source.
  return;
 }

 [CustomObfuscation(rename=false)]
 override public IUnifiedMouseSource GetUnifiedMouseSource() {
  return null;
 }

 [CustomObfuscation(rename=false)]
 override public IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
  return null;
 }

 void RefreshPollingState() {
  // While a refresh is running, nothing else happens until TryComplete succeeds. For example: the
  // timer expires, refreshGate starts, and a later frame completes with value true. If the timer
  // is stopped and the loader is idle, devicesChanged is set and the timer restarts.
  if(this.refreshGate.isBusy) {
   if(!this.refreshGate.TryComplete()) {
    return;
   }
   if(this.pollTimer.running) {
    return;
   }
   if(this.joystickInfoLoader.isBusy) {
    return;
   }
   if(this.refreshGate.value) {
    this.devicesChanged = true;
   }
   this.pollTimer.Start();
   return;
  }
  // Idle state: advance the running timer and start a refresh when it fires, or restart a stopped
  // timer.
  if(this.pollTimer.running) {
   if(this.pollTimer.Update()) {
    this.refreshGate.Start();
   }
  }else {
   this.pollTimer.Start();
  }
 }

 List<JoystickEntry> BuildJoystickInfos() {
  List<JoystickEntry> entries = new List<JoystickEntry>();
  IList<DeviceDescriptor2> devices = this.GetDirectInputDevices();
  // Null entries are skipped. An exception anywhere inside drops that one device silently.
  for(int count = devices.Count, i = 0; i < count; i++) {
   if(devices[i] != null) {
    try {
     DeviceDescriptor2 device = devices[i];
     Guid instanceGuid = device.InstanceGuid;
     lhfiNnIBLKyIKnsOdBmdPmaniKr joy = new lhfiNnIBLKyIKnsOdBmdPmaniKr(this.directInput, instanceGuid);
     DeviceDescriptor descriptor = joy.Descriptor;
     bool isXInput = false;
     if(this.updateEnabled) {
      isXInput = DeviceFilter.IsXInputDevice(descriptor.DevicePath, StringTools.SanitizeDeviceString(device.ProductName), string.Empty, device.ProductGuid);
      if(isXInput) {
       continue;
      }
     }
     // Hashing the device path gives the same guid for the same path on every rebuild. An empty
     // path falls back to the instance guid.
     Guid guid = !string.IsNullOrEmpty(descriptor.DevicePath) ? MiscTools.CreateGuidHashSHA256(descriptor.DevicePath) : device.InstanceGuid;
     bool found = false;
     // If a known controller has this guid, its already-open DirectInput device replaces the one
     // just created, and the setup below is skipped.
     lock(this.syncLock) {
      if(this.controllers != null) {
       for(int i2 = 0; i2 < this.controllers.Count; i2++) {
        if(this.controllers[i2] != null) {
         if(this.controllers[i2].InstanceIdentity == guid) {
          joy = this.controllers[i2].ButtonSync.Source;
          found = true;
          break;
         }
        }
       }
      }
     }
     // A fresh identity is built even for a reused device, wrapping joy in a new ButtonStateSync.
     DeviceIdentity identity = new DeviceIdentity(new ButtonStateSync(joy, this.updateLoopSetting), this.hardwareMapFactory);
     identity.HardwareInfo = device;
     identity.DeviceLabel = device.InstanceName;
     identity.InstanceIdentity = guid;
     identity.BaseName = StringTools.SanitizeDeviceString(device.ProductName);
     identity.DevicePidVidGuid = device.ProductGuid;
     identity.JoystickType = (DeviceType) device.DeviceType;
     AxisRangeInfo axisInfo = joy.Capabilities;
     identity.ProductId = descriptor.ProductId;
     // isXInput is false in every path that reaches here, because a true value continued the loop.
     identity.IsVirtual = isXInput;
     // Reading the revision can throw; 0 is stored instead.
     try {
      identity.RevisionNumber = descriptor.tLAiusSAlIvCyyidkvRJbTqXcek;
     }catch(Exception) {
      identity.RevisionNumber = 0;
     }
     identity.HardwareAxisCount = axisInfo.AxisCount;
     identity.ButtonCount2 = axisInfo.ButtonCount;
     identity.HatCount = axisInfo.PovCount;
     this.PopulateDeviceState(identity, descriptor, out identity.DefinitionMatchTag);
     // Failures in the special-device lookup leave the axes unconverted but keep the device.
     try {
      string productName;
      // Falls back to the sanitized base name if the descriptor's product name cannot be read.
      try {
       productName = descriptor.ProductName;
      }catch {
       productName = identity.BaseName;
      }
      // Conversion is configured only when the device needs it and its ranges are found. The range
      // and timeout go to SetAxisSnapshot.
      if(SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort) descriptor.VendorId, (ushort) descriptor.ProductId, productName) && SpecialDevices.GetRelativeAxisRanges((ushort) descriptor.VendorId, (ushort) descriptor.ProductId, productName, out int min, out int max, out int centerOffset)) {
       identity.ButtonSync.SetAxisSnapshot(min, max, centerOffset, SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort) descriptor.VendorId, (ushort) descriptor.ProductId, productName));
      }
     }catch(Exception) {
     }
     // Only newly opened devices get their range, axis mode and cooperative level set and are
     // acquired.
     if(!found) {
      IList<HidElement> elements = joy.GetObjects();
      if(elements != null) {
       for(int e = 0; e < elements.Count; e++) {
        // Any element with this flag sets the range to -65535..65535. Repeats write the same
        // value.
        if((elements[e].ObjectId.Flags & ElementFlags.PxsxYjTNJgtrPFlcqmPJeexWxRa) != 0) {
         joy.Descriptor.Range = new AxisRange2(-65535, 65535);
        }
       }
      }
      joy.Descriptor.AxisMode = AxisMode.AhNgUsdaAsHgUKNniPPsqinodua;
      joy.SetCooperativeLevel(this.windowHandle, ReadFlags.XUMDWFLgwNNqhvasYydCNbxhWOj | ReadFlags.MnVpFABPcYIReGmqpPDTbSakhihI);
      joy.Acquire();
     }
     // Reached only if nothing above threw.
     entries.Add(new JoystickEntry(identity, device));
    }catch(Exception) {
    }
   }
  }
  return entries;
 }

 void RebuildJoysticks() {
  // Synchronous path: enumerate devices and apply the result immediately.
  this.ApplyJoystickInfos(this.BuildJoystickInfos());
 }

 void ApplyJoystickInfos(List<JoystickEntry> joystickInfos) {
  List<DeviceIdentity> newControllers = new List<DeviceIdentity>();
  this.activeCount = 0;
  // A null list is treated as empty.
  for(int count = joystickInfos != null ? joystickInfos.Count : 0, i = 0; i < count; i++) {
   // Invalid entries, or ones whose Initialize2 throws, are left out of the new list.
   if(joystickInfos[i] != null && joystickInfos[i].IsValid) {
    try {
     DeviceIdentity controller = joystickInfos[i].Joystick;
     controller.Initialize2();
     if(controller.IsBluetoothDevice) {
      this.activeCount++;
     }
     newControllers.Add(controller);
    }catch(Exception) {
    }
   }
  }
  this.joystickCounter.sKLraVecuEbEfveeDsyrtXayuzz(this.activeCount);
  // Everything below runs under the lock, so UpdateControllerData never sees a half-swapped list.
  lock(this.syncLock) {
   List<DeviceIdentity> oldControllers = this.controllers;
   int oldCount = this.controllerCount;
   // Runs before the info events, which fire once for each new controller.
   this.AssignIds(oldCount, newControllers.Count, oldControllers, newControllers);
   for(int i = 0, count = newControllers.Count; i < count; i++) {
    if(this._UpdateControllerInfoEvent != null) {
     this._UpdateControllerInfoEvent.Invoke(new UpdateControllerInfoEventArgs(newControllers[i]));
    }
   }
   // The two SyncControllers passes use the lists in opposite roles and opposite flag values.
   this.SyncControllers(oldControllers, newControllers, false);
   this.SyncControllers(newControllers, oldControllers, true);
   this.DisposeRemoved(newControllers, oldControllers);
   // The new list and its count are published only after syncing and disposal are done.
   this.controllers = newControllers;
   this.controllerCount = newControllers.Count;
  }
 }
}
