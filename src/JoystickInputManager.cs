/*
 * Reads joysticks through DirectInput and feeds their state to the input system. The constructor
 * creates the DirectInput object and two gates, one running a change check and one building
 * descriptors. Initialize then sets up the id pool and the poll timer and builds the device list
 * at once. Each Update polls for changes, processes a pending refresh and updates devices, in that
 * order. BuildJoystickList opens a reader per DirectInput device, drops XInput devices when that
 * option is on, reuses a reader already open for the same hardware id, and packs each result into
 * a ControllerBatch. One lock, deviceLock, guards the controller list across building, per-device
 * data reads and teardown.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Rewired;

using Rewired.Utils.Classes.Utility;
using Rewired.Interfaces;
using Rewired.Config;
using Rewired.Libraries.SharpDX.DirectInput;

internal partial class JoystickInputManager : PlatformInputManager, IJoystickInputSource {
		
        /// <summary>
        /// Passed to SetCooperativeLevel each time a newly opened device is set up.
        /// </summary>
        private IntPtr windowHandle;
        private DirectInput directInput;
        private List<JoystickDevice> controllers;
        /// <summary>
        /// UpdateControllerData scans only the first controllerCount entries of controllers, so
        /// this must never exceed controllers.Count.
        /// </summary>
        private int controllerCount;
        private ControllerIdPool idPool;
        /// <summary>
        /// Set by system connect and disconnect notices and by PollDeviceChanges when the change
        /// check reports true.
        /// </summary>
        private bool devicesChanged;
        /// <summary>
        /// Read by BuildJoystickList, so a new value only affects the next list build.
        /// </summary>
        private bool useXInput;
        private UpdateLoopSetting updateLoopSetting;
        
        /// <summary>
        /// Bound once in the constructor, so GetInputDataUpdateDelegate returns the same delegate
        /// instance on every call.
        /// </summary>
        private Action<int, ControllerDataUpdater> inputDataUpdateDelegate;
        
        private PlatformInputManager primaryManager;
        private readonly object deviceLock = new object();
        
        /// <summary>
        /// Restarted by connect and disconnect notices and after every completed change check,
        /// which spaces the checks one period apart.
        /// </summary>
        private TimerRealTime pollTimer;
        
        /// <summary>
        /// Runs flagSource.HasChanged and exposes its bool as Result once TryComplete succeeds.
        /// </summary>
        private Gate<bool> changeFlag;
        /// <summary>
        /// PollDeviceChanges returns at once while this is zero.
        /// </summary>
        private int bluetoothDeviceCount;

        /// <summary>
        /// PollDeviceChanges holds back its result while this gate is started, so a change is not
        /// flagged while descriptors are being built.
        /// </summary>
        private Gate<List<ControllerBatch>> deviceListGate;
        
        private DeviceStateTracker flagSource;

        /// <summary>
        /// Handed to every JoystickDevice that BuildJoystickList creates.
        /// </summary>
        private Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> createJoystickMap;
        private Func<int> nextJoystickId;
        
        public bool UseXInput {
            set {
                useXInput = value;
            }
        }

        /// <summary>
        /// If any step throws, OnDestroy releases whatever was already created before the exception
        /// is rethrown; its null checks allow it to run on a partly built instance.
        /// </summary>
        public JoystickInputManager(UpdateLoopSetting updateLoopSetting, bool useXInput, IntPtr windowHandle, Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, Func<int> getNewJoystickId) {
            try {
                this.updateLoopSetting = updateLoopSetting;
                this.useXInput = useXInput;
                this.windowHandle = windowHandle;
                createJoystickMap = getHardwareJoystickMap_InputManager;
                nextJoystickId = getNewJoystickId;
                // primaryInputManager therefore returns this same instance.
                primaryManager = this;
                
                directInput = new DirectInput();
                
                inputDataUpdateDelegate = UpdateControllerData;
                
                flagSource = new DeviceStateTracker();
                changeFlag = new Gate<bool>(true, flagSource.HasChanged);
                deviceListGate = new Gate<List<ControllerBatch>>(true, GetJoystickDescriptors);
                
                RefreshDevices();
            } catch (Exception ex) {
                OnDestroy();
                throw ex;
            }
        }
		
		
		[CustomObfuscation(rename = false)]
        public override int deviceCount {
            // Reports controllerCount, not the length of the controllers list.
            get { return controllerCount; }
        }
        
		[CustomObfuscation(rename = false)]
        public override PlatformInputManager primaryInputManager {
            get { return primaryManager; }
        }

		[CustomObfuscation(rename = false)]
		public override IInputSource inputSource {
            // Each read creates a new wrapper around the shared DirectInput object.
            get { return new InputSourceWrapper<DirectInput>(directInput); }
        }

		[CustomObfuscation(rename = false)]
        public override InputSource inputSourceType {
            get { return InputSource.DirectInput; }
        }

		[CustomObfuscation(rename = false)]
        public override void Initialize() {
            // The id pool and timer must exist before the rebuild below, and the first list is
            // built here synchronously rather than through the gate.
            idPool = new ControllerIdPool();
            
            pollTimer = new TimerRealTime(1.0f);
            pollTimer.Start();
            
            RebuildJoystickList();
        }
        
		[CustomObfuscation(rename = false)]
        public override void Update(UpdateLoopType updateLoop) {
            // The three steps run in this fixed order on every call; PollDeviceChanges itself only
            // raises devicesChanged and restarts the timer.
            PollDeviceChanges();
            ProcessPendingRefresh();
            UpdateDevices();
        }
		
		[CustomObfuscation(rename = false)]
        public override void OnDestroy() {
            if (deviceListGate != null) deviceListGate.Dispose();
            if (changeFlag != null) changeFlag.Dispose();
            if (controllers != null) {
                // Each source is unacquired before it is disposed, under the lock so
                // UpdateControllerData cannot read a device while it is being released.
                lock (deviceLock) {
                    for (int i = 0; i < controllers.Count; i++) {
                        if (controllers[i] == null) continue;
                        controllers[i].UnacquireSource();
                        controllers[i].Dispose();
                    }
                }
            }
        }
		
		[CustomObfuscation(rename = false)]
        public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate() {
            return inputDataUpdateDelegate;
        }
        
		[CustomObfuscation(rename = false)]
        public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data) {
            // Linear search for the first entry with a matching id; it fills that one and returns.
            // For example, ids 3 and 7 with a request for 5 match nothing, and the error logged
            // reads "Invalid joystick Id 5!".
            lock (deviceLock) {
                for (var i = 0; i < controllerCount; i++) {
                    if (controllers[i].inputManagerId != inputManagerId) continue;
                    controllers[i].FillData(data);
                    return;
                }
            }
            Logger.LogError("Invalid joystick Id " + inputManagerId + "!");
        }
		
		[CustomObfuscation(rename = false)]
        public override void SystemDeviceConnected() {
            // Only flags the change and restarts the timer; the event is raised afterwards, and
            // only if it has a handler.
            devicesChanged = true;
            pollTimer.Start();
            if (_SystemDeviceConnectedEvent != null) _SystemDeviceConnectedEvent();
        }
        
		[CustomObfuscation(rename = false)]
        public override void SystemDeviceDisconnected() {
            devicesChanged = true;
            pollTimer.Start();
            if (_SystemDeviceDisconnectedEvent != null) _SystemDeviceDisconnectedEvent();
        }
        
		[CustomObfuscation(rename = false)]
        public override void SetUnityJoystickId(int joystickId, int unityJoystickId) {
            // This platform doesn't have Unity joysticks
        }
        
		[CustomObfuscation(rename = false)]
        public override IUnifiedMouseSource GetUnifiedMouseSource() {
            // This platform doesn't have mouse support
            return null;
        }
        
		[CustomObfuscation(rename = false)]
        public override IUnifiedKeyboardSource GetUnifiedKeyboardSource() {
            // This platform doesn't have keyboard support
            return null;
        }

        /// <summary>
        /// This does nothing while bluetoothDeviceCount is 0. Otherwise it is a small state machine across
        /// frames: it waits one timer period, then starts the change check, and once both the check
        /// and the timer are finished and no list rebuild is running, it raises devicesChanged and
        /// starts the timer again. The result is at most one check per timer period.
        /// </summary>
        private void PollDeviceChanges() {
            if (bluetoothDeviceCount == 0) return;
            if (!changeFlag.IsStarted) {
                // A stopped timer is started and the frame ends, so the first check waits one full
                // period.
                if (!pollTimer.running) {
                    pollTimer.Start();
                    return;
                }
                // The change check starts only on the frame the timer reports as elapsed.
                if (pollTimer.Update()) changeFlag.Start();
                return;
            }
            // A check still running yields false here, and the same step is retried next frame.
            if (!changeFlag.TryComplete()) return;
            if (pollTimer.running) return;
            if (deviceListGate.IsStarted) return;
            if (changeFlag.Result) {
                devicesChanged = true;
            }
            // Restarted after every completed check, whether or not a change was found.
            pollTimer.Start();
        }

        /// <summary>
        /// Builds one ControllerBatch per usable DirectInput device; any exception while handling a
        /// device skips that device, so the result may hold fewer entries than devices returned.
        /// </summary>
        private List<ControllerBatch> BuildJoystickList() {
            var result = new List<ControllerBatch>();

            var devices = GetDirectInputDevices();
            IList<DeviceObjectInstance> deviceObjects = null;
            for (var i = 0; i < devices.Count; i++) {

                var device = devices[i];
                if (device == null) continue;
                try {
                    // A fresh reader is opened for each device instance; it is disposed again when
                    // the device is XInput or already open.
                    var deviceInstance = new RawJoystickSource(directInput, device.InstanceGuid);

                    var deviceInstanceEx = deviceInstance.Properties;
                    bool isXInputDevice = false;
                    if (useXInput) {
                        // XInput detection uses the interface path, the sanitized product name and
                        // the product GUID.
                        isXInputDevice = XInputDeviceDetector.IsXInputDevice(
                            deviceInstanceEx.InterfacePath,
                            Rewired.Utils.StringTools.SanitizeDeviceString(device.ProductName),
                            string.Empty, // hardwareIdentifier
                            device.ProductGuid // hardwareProductId
                            );
                        if (isXInputDevice) { (deviceInstance as IDisposable)?.Dispose(); continue; }
                    }

                    // Try to reuse the device's System Device Id. Check if another device already has it.
                    // Need to hash the identifier string to ensure it's exactly 128-bits
                    Guid sanitizedHardwareGuid = !string.IsNullOrEmpty(deviceInstanceEx.InterfacePath) ?
                        Rewired.Utils.MiscTools.CreateGuidHashSHA256(deviceInstanceEx.InterfacePath) :
                        device.InstanceGuid;
                    // When set, this skips the range, VID/PID and acquire setup further down,
                    // since the reused source was already set up when it was first built.
                    bool alreadyOpen = false;
                    lock (deviceLock) {
                        if (controllers != null) {
                            for (int j = 0; j < controllers.Count; j++) {
                                if (controllers[j] == null) continue;
                                // A match means this physical device is already open. The existing
                                // reader is reused and the fresh one released, and the acquire
                                // setup below is skipped for it.
                                if (controllers[j].instanceGuidValue == sanitizedHardwareGuid) {
                                    (deviceInstance as IDisposable)?.Dispose();
                                    deviceInstance = controllers[j].Reader.Source;
                                    deviceInstanceEx = deviceInstance.Properties;
                                    alreadyOpen = true;
                                    break;
                                }
                            }
                        }
                    }
                    // The reader wraps either the new source or the reused one from the matching
                    // controller.
                    JoystickDevice controllerData = new JoystickDevice(new ButtonInputReader(deviceInstance, updateLoopSetting), createJoystickMap);
                    controllerData.deviceInstance = device;
                    controllerData.InstanceName = device.InstanceName;
                    controllerData.instanceGuidValue = sanitizedHardwareGuid;
                    controllerData.ProductName = Rewired.Utils.StringTools.SanitizeDeviceString(device.ProductName);
                    controllerData.HardwareGuid = device.ProductGuid;
                    controllerData.Kind = (DeviceKind)device.Type;
                    var deviceCapabilities = deviceInstance.Capabilities;
                    controllerData.ProductId = deviceInstanceEx.ProductId;
                    controllerData.IsXInputDevice = isXInputDevice;
                    // Reading JoystickId can throw, in which case the priority falls back to 0.
                    try {
                        controllerData.Priority = deviceInstanceEx.JoystickId;
                    }
                    catch (Exception) {
                        controllerData.Priority = 0;
                    }
                    controllerData.HardwareAxisCount = deviceCapabilities.AxeCount;
                    controllerData.HardwareButtonCount = deviceCapabilities.ButtonCount;

                    controllerData.HardwareHatCount = deviceCapabilities.PovCount;
                    // Fills DefinitionMatchTag as an out argument on the new controller.
                    ApplyProfile(controllerData, deviceInstanceEx, out controllerData.DefinitionMatchTag);
                    // Special device relative axes conversion support
                    if (Rewired.HID.SpecialDevices.RequiresRelativeToAbsoluteAxisConversion((ushort)deviceInstanceEx.VendorId, (ushort)deviceInstanceEx.ProductId, deviceInstanceEx.ProductName)) {
                        int axisMin;
                        int axisMax;
                        int axisZero;
                        // Relative-to-absolute conversion is enabled only when ranges are found
                        // for the device; otherwise the reader is left unchanged.
                        if (Rewired.HID.SpecialDevices.GetRelativeAxisRanges((ushort)deviceInstanceEx.VendorId, (ushort)deviceInstanceEx.ProductId, deviceInstanceEx.ProductName, out axisMin, out axisMax, out axisZero)) {
                            controllerData.Reader.EnableRelativeAxisConversion(axisMin, axisMax, axisZero, Rewired.HID.SpecialDevices.GetRelativeToAbsoluteAxisEventTimeout((ushort)deviceInstanceEx.VendorId, (ushort)deviceInstanceEx.ProductId, deviceInstanceEx.ProductName));
                        }
                    }

                    if (!alreadyOpen) {
                        deviceObjects = deviceInstance.GetObjects();
                        // Get the axis range of each axis
                        if (deviceObjects != null) {
                            for (int x = 0; x < deviceObjects.Count; x++) {
                                if ((deviceObjects[x].ObjectId.Flags & DeviceObjectTypeFlags.Axis) == 0) continue;
                                // Sets a symmetric range of -65535 to 65535 once the object list
                                // shows an axis.
                                deviceInstance.Properties.Range = new IntegerRange(-65535, 65535); // set the axis ranges
                            }
                        }
                        deviceInstance.Properties.VidPidLoadMethod = LoadPIDVIDMethod.DeviceProperties; // query VID/PID using device properties

                        // Pairs the cooperative-level flags with the window handle given at
                        // construction, before the device is acquired.
                        deviceInstance.SetCooperativeLevel(windowHandle, Rewired.Libraries.SharpDX.DirectInput.CooperativeLevel.Beta | Rewired.Libraries.SharpDX.DirectInput.CooperativeLevel.Delta); // Set cooperative level

                        deviceInstance.Acquire();
                    }

                    // Each batch pairs the built controller with its DirectInput device entry.
                    result.Add(new ControllerBatch(controllerData, device));
                }
                catch (Exception) {
                }
            }
            return result;	
        }

        private void RebuildJoystickList() {
            // Builds the list on the calling thread and passes it straight to
            // ProcessControllerBatch without going through deviceListGate.
            ProcessControllerBatch(BuildJoystickList());
        }
    }
