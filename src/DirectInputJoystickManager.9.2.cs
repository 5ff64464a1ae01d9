/*
 * Keeps and queries a list of remembered joystick records, pairs detected devices with their
 * instances, and polls a native device-list value to notice hardware changes. Registry lookups
 * walk the shared entries list and ask each DeviceEntry whether it matches a DeviceInfo, by
 * instance GUID or by type GUID, once the hardware counts agree. RemoveRecords prunes records by
 * id or GUID while sparing one index. DeviceChangeDetector compares each native reading with the
 * last value it stored, so only a different value reports a change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal partial class DirectInputJoystickManager : Rewired.PlatformInputManager, IJoystickSource {

    private partial class DeviceRegistry {

        /// <summary>
        /// Linear scan that stops at the first entry whose Matches returns true; an empty list
        /// gives false.
        /// </summary>
        public bool ContainsMatch(DirectInputJoystickManager.DeviceInfo joystick, DirectInputJoystickManager.DeviceRegistry.MatchMode mode) {
            int count = entries.Count;
            for(int i = 0; i < count; i++) {
                if(entries[i].Matches(joystick, mode)) return true;
            }
            return false;
        }

        /// <summary>
        /// Deferred iterator: entries are read only as the caller enumerates, and the count is
        /// taken when enumeration starts, so matching entries are yielded in list order.
        /// </summary>
        public System.Collections.Generic.IEnumerable<DirectInputJoystickManager.DeviceRegistry.DeviceEntry> EnumerateMatches(DirectInputJoystickManager.DeviceInfo joystick, DirectInputJoystickManager.DeviceRegistry.MatchMode mode) {
            int count = entries.Count;
            for(int i = 0; i < count; i++) {
                if(entries[i].Matches(joystick, mode)) yield return entries[i];
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt only shifts entries already visited, which keeps skipIndex
        /// and every lower index pointing at the same records. A record is dropped if either its id
        /// or its GUID matches, so one call can remove several entries.
        /// </summary>
        private void RemoveRecords(int rewiredId, System.Guid instanceGuid, int skipIndex) {
            for(int i = entries.Count - 1; i >= 0; i--) {
                if(i == skipIndex) continue;
                if(entries[i].RewiredId == rewiredId || entries[i].InstanceGuid == instanceGuid) {
                    entries.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Builds a debug dump: a header with the record count, then each record's text followed by
        /// a blank line.
        /// </summary>
        public override string ToString() {
            string s = "";
            s += "Joystick records: " + entries.Count + "\n";
            for(int i = 0; i < entries.Count; i++) {
                s += "Record " + i + ":\n";
                s += entries[i].ToString() + "\n\n";
            }
            return s;
        }

        public class DeviceEntry {
            public int RewiredId;
            public System.Guid InstanceGuid;
            public System.Guid TypeIdentifierGuid;
            public int LastInputManagerId;
            public int HardwareAxisCount;
            public int HardwareButtonCount;
            public int HardwareHatCount;

            /// <summary>
            /// A shared Rewired id matches at once, even if the counts differ. Otherwise the axis,
            /// button and hat counts must all be equal before the mode picks which GUID is
            /// compared; for example, with equal counts and ByTypeGuid, TypeIdentifierGuid is
            /// compared with persistentGuidHash and the instance GUIDs are ignored.
            /// </summary>
            public bool Matches(DirectInputJoystickManager.DeviceInfo joystick, DirectInputJoystickManager.DeviceRegistry.MatchMode mode) {
                if(joystick.rewiredId == RewiredId) return true; // same device id
                if(HardwareAxisCount != joystick.hardwareAxisCount) return false;
                if(HardwareButtonCount != joystick.ButtonCount) return false;
                if(HardwareHatCount != joystick.HatCount) return false;
                switch(mode) {
                    case DirectInputJoystickManager.DeviceRegistry.MatchMode.ByInstanceGuid:
                        return InstanceGuid == joystick.instanceGuid;
                    case DirectInputJoystickManager.DeviceRegistry.MatchMode.ByTypeGuid:
                        return TypeIdentifierGuid == joystick.persistentGuidHash;
                    default:
                        return false;
                }
            }

            public override string ToString() {
                string s = "";
                s += "rewiredId = " + RewiredId + "\n";
                s += "instanceGuid = " + InstanceGuid + "\n";
                s += "typeIdentifierGuid = " + TypeIdentifierGuid + "\n";
                s += "lastInputManagerId = " + LastInputManagerId + "\n";
                s += "hardwareAxisCount = " + HardwareAxisCount + "\n";
                s += "hardwareButtonCount = " + HardwareButtonCount + "\n";
                s += "hardwareHatCount = " + HardwareHatCount + "\n";
                return s;
            }
        }

        public enum MatchMode {
            ByInstanceGuid = 0,
            ByTypeGuid = 1
        }
    }

    /// <summary>
    /// Pairs a joystick description with its device instance; either side may be null until both
    /// are known.
    /// </summary>
    private class DetectedDevice {
        public DirectInputJoystickManager.DeviceInfo Joystick;
        public DeviceInstance DeviceInstance;

        public bool IsComplete {
            get {
                return (Joystick != null && DeviceInstance != null);
            }
        }

        public DetectedDevice(DirectInputJoystickManager.DeviceInfo joystick, DeviceInstance deviceInstance) {
            Joystick = joystick;
            DeviceInstance = deviceInstance;
        }

        /// <summary>
        /// A null list gives a new empty list; pairs missing either part are skipped, so the result
        /// can be shorter than the input.
        /// </summary>
        public static System.Collections.Generic.List<DeviceInstance> GetDeviceInstances(System.Collections.Generic.List<DirectInputJoystickManager.DetectedDevice> list) {
            if(list == null) return new System.Collections.Generic.List<DeviceInstance>();
            System.Collections.Generic.List<DeviceInstance> result = new System.Collections.Generic.List<DeviceInstance>();
            for(int i = 0; i < list.Count; i++) {
                if(list[i].IsComplete) result.Add(list[i].DeviceInstance);
            }
            return result;
        }
    }

    private class JoystickHolder {
        public SdxJoystickDevice SdxJoystick;

        public JoystickHolder(SdxJoystickDevice sdxJoystick) {
            SdxJoystick = sdxJoystick;
        }
    }

    private class DeviceChangeDetector {
        private RawInputNative.DeviceQuery registration;
        private RawInputNative.RawDeviceListInfo queryInfo;
        private Rewired.Utils.Classes.Data.NativeBuffer buffer;
        private int lastValue;

        /// <summary>
        /// Size is set from the marshalled struct size before the struct is passed to the native
        /// call; the buffer is sized from the list info and starts with that size written at offset
        /// 0.
        /// </summary>
        public DeviceChangeDetector() {
            registration = new RawInputNative.DeviceQuery() {
                Size = (uint)Marshal.SizeOf(typeof(RawInputNative.DeviceQuery)),
                Flag1 = true,
                Flag2 = true,
                Flag3 = false,
                Flag4 = true,
                UserData = IntPtr.Zero
            };
            queryInfo = RawInputNative.RawDeviceListInfo.Create();
            buffer = new Rewired.Utils.Classes.Data.NativeBuffer((int)queryInfo.Size);
            buffer.Write(queryInfo.Size, 0);
        }

        /// <summary>
        /// The first call compares against 0, the default of lastValue, so any nonzero reading
        /// reports a change unless SetLastValue has seeded a baseline.
        /// </summary>
        public bool HasChanged() {
            int value = ReadRawValue();
            if(value == lastValue) return false;
            lastValue = value;
            return true;
        }

        public void SetLastValue(int value) {
            lastValue = value;
        }

        /// <summary>
        /// Any exception from the native call yields 0, so after a failure HasChanged reports one
        /// change if the stored value was nonzero, and no change for later failures.
        /// </summary>
        private int ReadRawValue() {
            try {
                int value = NativeHid.GetDeviceListState(ref registration, buffer);
                return value;
            } catch {
                return 0;
            }
        }
    }

    private enum ControllerCategory {
        Code17 = 17,
        Code18 = 18,
        Code19 = 19,
        Code20 = 20,
        Code21 = 21,
        Code22 = 22,
        Code23 = 23,
        Code24 = 24,
        Code25 = 25,
        Code26 = 26,
        Code27 = 27,
        Code28 = 28
    }
}
