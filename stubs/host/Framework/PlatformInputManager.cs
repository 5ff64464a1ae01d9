// Stand-in for the framework core's base of a platform input manager (PlatformInputManager): the
// members the host calls on a manager, and the delegates through which a manager reports devices to the
// host. The stand-in records everything handed over, in order, from construction on (so nothing raised
// during Initialize is missed); the host (example, tests) takes the records with TakeHandedOver.
using System;
using System.Collections.Generic;

namespace Rewired {
    public abstract class PlatformInputManager {
        public Action<BridgedController> _DeviceConnectedEvent;
        public Action<ControllerDisconnectedEventArgs> _DeviceDisconnectedEvent;
        public Action<UpdateControllerInfoEventArgs> _UpdateControllerInfoEvent;
        public Action _SystemDeviceConnectedEvent;
        public Action _SystemDeviceDisconnectedEvent;

        readonly List<object> handedOver = new List<object>();

        protected PlatformInputManager() {
            _DeviceConnectedEvent += c => handedOver.Add(c);
            _DeviceDisconnectedEvent += a => handedOver.Add(a);
            _UpdateControllerInfoEvent += a => handedOver.Add(a);
            _SystemDeviceConnectedEvent += () => handedOver.Add("system device connected");
            _SystemDeviceDisconnectedEvent += () => handedOver.Add("system device disconnected");
        }

        // the BridgedController, ControllerDisconnectedEventArgs, UpdateControllerInfoEventArgs and system
        // notices handed over since the last call
        public List<object> TakeHandedOver() {
            List<object> list = new List<object>(handedOver);
            handedOver.Clear();
            return list;
        }

        public abstract int deviceCount { get; }
        public abstract PlatformInputManager primaryInputManager { get; }
        public abstract Rewired.Interfaces.IInputSource inputSource { get; }
        public abstract InputSource inputSourceType { get; }
        public abstract void Initialize();
        public abstract void Update(UpdateLoopType updateLoop);
        public abstract void OnDestroy();
        public abstract Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate();
        public abstract void UpdateControllerData(int inputManagerId, ControllerDataUpdater data);
        public abstract void SystemDeviceConnected();
        public abstract void SystemDeviceDisconnected();
        public abstract void SetUnityJoystickId(int joystickId, int unityJoystickId);
        public abstract Rewired.Interfaces.IUnifiedMouseSource GetUnifiedMouseSource();
        public abstract Rewired.Interfaces.IUnifiedKeyboardSource GetUnifiedKeyboardSource();
    }
}
