// Stand-in for the DirectX wrapper's DirectInput object (Libraries.SharpDX.DirectInput.DirectInput,
// IDirectInput8): enumerates the present joysticks of the device file (type word "dinput", see README).
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using StandIn;

namespace Rewired.Libraries.SharpDX.DirectInput {
    public class DirectInput {
        public const string DeviceTypeWord = "dinput";

        public DirectInput() { }

        // all attached devices
        public IList<DeviceInstanceInfo> GetDevices() {
            return GetDevices(DeviceClass.All, EnumerationFlags.AttachedOnly);
        }

        public IList<DeviceInstanceInfo> GetDevices(DeviceClass deviceClass, EnumerationFlags flags) {
            List<DeviceInstanceInfo> result = new List<DeviceInstanceInfo>();
            foreach (DeviceLine line in DeviceFile.Devices(DeviceTypeWord)) {
                DeviceInstanceInfo info = Describe(line);
                if (deviceClass == DeviceClass.GameControl && (info.Type < DeviceType.Joystick || info.Type > DeviceType.FirstPerson)) continue;
                result.Add(info);
            }
            return result;
        }

        internal static DeviceInstanceInfo Describe(DeviceLine line) {
            DeviceInstanceInfo info = new DeviceInstanceInfo();
            info.InstanceGuid = InstanceGuidOf(line.Id);
            info.ProductGuid = ProductGuidOf((int)line.GetInt("vid"), (int)line.GetInt("pid"));
            info.ProductName = line.Get("name", line.Id);
            info.InstanceName = line.Get("instance", info.ProductName);
            info.Type = KindOf(line.Get("kind", "joystick"));
            return info;
        }

        // the present device line with this instance GUID, or null
        internal static DeviceLine Find(Guid instanceGuid) {
            foreach (DeviceLine line in DeviceFile.Devices(DeviceTypeWord)) if (InstanceGuidOf(line.Id) == instanceGuid) return line;
            return null;
        }

        // an instance GUID stays the same for one device id of the file
        internal static Guid InstanceGuidOf(string id) {
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes("dinput:" + id));
            return new Guid(hash);
        }

        // DirectInput's product GUID: vendor id and product id in the first four bytes, then "PIDVID"
        internal static Guid ProductGuidOf(int vid, int pid) {
            return new Guid((pid << 16) | (vid & 0xffff), 0, 0, 0, 0, 0x50, 0x49, 0x44, 0x56, 0x49, 0x44);
        }

        static DeviceType KindOf(string kind) {
            switch (kind.ToLowerInvariant()) {
                case "gamepad": return DeviceType.Gamepad;
                case "driving": return DeviceType.Driving;
                case "flight": return DeviceType.Flight;
                case "firstperson": return DeviceType.FirstPerson;
                case "supplemental": return DeviceType.Supplemental;
                default: return DeviceType.Joystick;
            }
        }
    }
}
