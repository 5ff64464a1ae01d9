/*
 * Helper types for the Windows DirectInput manager. ControllerMapRegistry keeps a list of
 * ControllerMapEntry records, finds the first that matches a JoystickDevice, and prunes entries
 * that share its id or instance GUID. DeviceInfo pairs a joystick with a device instance and can
 * collect the bound instances. HotplugMonitor polls a native device count and reports when that
 * count differs from the last value it stored.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired.Utils.Classes.Data;

internal partial class DirectInputManager {

    /// <summary>
    /// The members map one-to-one onto the integers 17 through 28.
    /// </summary>
    enum ConnectionKind : int {
        RawCode17 = 17,
        RawCode18 = 18,
        RawCode19 = 19,
        RawCode20 = 20,
        RawCode21 = 21,
        RawCode22 = 22,
        RawCode23 = 23,
        RawCode24 = 24,
        RawCode25 = 25,
        RawCode26 = 26,
        RawCode27 = 27,
        RawCode28 = 28,
    }
    
    partial class ControllerMapRegistry {

        /// <summary>
        /// Scans entries in list order and returns the first match, or null when the list is empty
        /// or nothing matches. Matches accepts an equal RewiredId before it applies the chosen
        /// mode.
        /// </summary>
        public ControllerMapEntry FindRecord(JoystickDevice a, JoystickMatchMode b) {
            for (int index = 0; index < entries.Count; ++index) {
                if (entries[index].Matches(a, b)) {
                    return entries[index];
                }
            }
            return null;
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift entries not yet visited, and skips the
        /// entry at index so it survives. For example, with entries [A(id 1), B(id 1), C(id 2)], a
        /// = 1 and index = 1, only A is removed.
        /// </summary>
        private void RemoveRecords(int a, Guid b, int index) {
            for (int i = entries.Count - 1; i >= 0; --i) {
                if (i == index) continue;
                if (entries[i].RewiredId == a || entries[i].InstanceGuid == b) {
                    entries.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Stored identity and hardware shape of a joystick. The three counts gate every match that
        /// is not decided by id.
        /// </summary>
        public class ControllerMapEntry {

            public int RewiredId;
            public Guid InstanceGuid;
            public Guid TypeIdentifierGuid;
            public int LastInputManagerId;
            public int HardwareAxisCount;
            public int HardwareButtonCount;
            public int HardwareHatCount;

            /// <summary>
            /// An equal rewiredId matches at once, whatever the mode. Otherwise the axis, button
            /// and hat counts must all be equal before the mode picks which GUID to compare. An
            /// unrecognised mode returns false.
            /// </summary>
            public bool Matches(JoystickDevice a, JoystickMatchMode b) {
                if (a.rewiredId == RewiredId) {
                    return true;
                }
                if (HardwareAxisCount != a.baseAxisCount) {
                    return false;
                }
                if (HardwareButtonCount != a.ButtonCount) {
                    return false;
                }
                if (HardwareHatCount != a.HatCount) {
                    return false;
                }
                switch (b) {
                    case JoystickMatchMode.ByInstanceGuid:
                        return InstanceGuid == a.instanceGuid;

                    case JoystickMatchMode.ByHardwareSignature:
                        return TypeIdentifierGuid == a.nameHashGuid;
                }
                return false;
            }

            /// <summary>
            /// Writes one "name = value" line per field, each ending in a newline.
            /// </summary>
            public override string ToString() {
                string str = "";
                str += "rewiredId = " + this.RewiredId + "\n";
                str += "instanceGuid = " + this.InstanceGuid.ToString() + "\n";
                str += "typeIdentifierGuid = " + this.TypeIdentifierGuid.ToString() + "\n";
                str += "lastInputManagerId = " + this.LastInputManagerId + "\n";
                str += "hardwareAxisCount = " + this.HardwareAxisCount + "\n";
                str += "hardwareButtonCount = " + this.HardwareButtonCount + "\n";
                str += "hardwareHatCount = " + this.HardwareHatCount + "\n";
                return str;
            }
        }

        public enum JoystickMatchMode : int {
            ByInstanceGuid,
            ByHardwareSignature
        }

        /// <summary>
        /// Writes a header with the entry count, then each record under its index, followed by
        /// blank lines.
        /// </summary>
        public override string ToString() {
            string str = "";
            str += "Joystick records: " + entries.Count + "\n";
            for (int index = 0; index < entries.Count; ++index) {
                str += "Record " + index + ":\n" + this.entries[index].ToString() + "\n\n";
            }
            return str;
        }

    }

    class DeviceInfo {

        public JoystickDevice Joystick;
        public global::DeviceInfo DeviceInstance;

        /// <summary>
        /// True only when both halves of the pair are set.
        /// </summary>
        public bool IsBound {
            get { return this.Joystick != null && this.DeviceInstance != null; }
        }

        public DeviceInfo(JoystickDevice joystick, global::DeviceInfo deviceInstance) {
            Joystick = joystick;
            DeviceInstance = deviceInstance;
        }

        /// <summary>
        /// A null argument yields an empty list rather than null. Unbound pairs are skipped and the
        /// order of the bound ones is kept.
        /// </summary>
        public static List<global::DeviceInfo> ToDeviceInstances(List<DeviceInfo> a) {
            if (a == null) {
                return new List<global::DeviceInfo>();
            }
            List<global::DeviceInfo> b = new List<global::DeviceInfo>();
            for (int i = 0; i < a.Count; ++i) {
                if (a[i].IsBound) {
                    b.Add(a[i].DeviceInstance);
                }
            }
            return b;
        }

    }

    class JoystickWrapper {

        public DirectInputJoystick Joystick;

        public JoystickWrapper(DirectInputJoystick sdxJoystick) {
            Joystick = sdxJoystick;
        }

    }

    class HotplugMonitor {

        /// <summary>
        /// The struct's size field is filled from Marshal.SizeOf, so the native call can see which
        /// layout it was given.
        /// </summary>
        DirectInputNative.NativeDeviceState deviceState = new DirectInputNative.NativeDeviceState() { size = (uint)Marshal.SizeOf(typeof(DirectInputNative.NativeDeviceState)), returnAuthenticated = true, returnRemembered = true, returnUnknown = false, returnConnected = true, handle = IntPtr.Zero };
        DirectInputNative.NativeStateBuilder stateInfo = DirectInputNative.NativeStateBuilder.Create();
        NativeBuffer stateBuffer;
        int lastState;

        public HotplugMonitor() {
            // The buffer is sized from stateInfo.size, and that size is also written into it.
            stateBuffer = new NativeBuffer((int)stateInfo.size);
            stateBuffer.Write(stateInfo.size, 0);
        }

        /// <summary>
        /// Each call stores the new count, so the next call compares against it. lastState starts
        /// at 0, so counts of 2, 2, 3 return true, false, true.
        /// </summary>
        public bool HasStateChanged() {
            int num = ReadState();
            if (num == this.lastState)
                return false;
            this.lastState = num;
            return true;
        }

        /// <summary>
        /// Sets the baseline, so the next HasStateChanged compares against this value instead of
        /// the last count read.
        /// </summary>
        public void SetLastState(int a) {
            this.lastState = a;
        }

        /// <summary>
        /// Any exception is reported as a count of 0, so a failing read can show up as a change.
        /// </summary>
        private int ReadState() {
            try {
                int deviceList = NativeStateReader.GetDeviceCount(ref this.deviceState, this.stateBuffer);
                return deviceList;
            } catch {
                return 0;
            }
        }

    }

}
