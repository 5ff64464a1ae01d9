// Stand-in for the framework core's hardware description of a controller (BridgedControllerHWInfo):
// a data holder the plug-in fills and the host reads (to choose the hardware map).
using System;

namespace Rewired {
    public class BridgedControllerHWInfo {
        public InputSource inputManagerSource;
        public InputSource inputSource;
        public ControlDeviceType deviceType;
        public string hardwareIdentifier;
        public int hardwareAxisCount;
        public int hardwareButtonCount;
        public int hardwareHatCount;
        public string hw_productName;
        public int hw_productId;
        public PidVid hw_pidVid;
        public Guid hw_deviceGuid;
        public bool hw_isBluetoothDevice;
        public string hw_bluetoothDeviceName;
        public string definitionMatchTag;
    }
}
