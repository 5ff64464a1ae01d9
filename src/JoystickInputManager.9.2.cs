internal partial class JoystickInputManager : Rewired.PlatformInputManager, IDirectInputManager {
    private partial class ControllerMapRegistry {
        /// <summary>
        /// One stored controller record, holding its ids, its guids and the axis, button and hat
        /// counts of its hardware.
        /// </summary>
        public class ControllerMapEntry {
            public int rewiredId;
            public System.Guid instanceGuid2;
            public System.Guid typeIdentifierGuid;
            public int lastInputManagerId;
            public int hardwareAxisCount;
            public int hardwareButtonCount;
            public int hardwareHatCount;
            /// <summary>
            /// An equal rewiredId matches at once, before counts or guids are checked. Otherwise
            /// the axis, button and hat counts must all equal the request's, and criteria then
            /// picks which guid pair is compared. Example: counts 6/12/1 against a request with
            /// 6/12/0 fail at the hat check whatever the guids are.
            /// </summary>
            public bool Matches(JoystickInputManager.ControllerMapRequest request, JoystickInputManager.ControllerMapRegistry.MatchCriteria criteria) {
                if (request.rewiredId == rewiredId) {
                    return true;
                }
                if (hardwareAxisCount != request.HardwareAxisCount) {
                    return false;
                }
                if (hardwareButtonCount != request.ButtonCount) {
                    return false;
                }
                if (hardwareHatCount != request.HardwareHatCount) {
                    return false;
                }
                if (criteria == MatchCriteria.InstanceGuid) {
                    return instanceGuid2 == request.instanceGuid;
                }
                if (criteria == MatchCriteria.TypeIdentifier) {
                    return typeIdentifierGuid == request.TypeIdentifierGuid;
                }
                // Only a criteria value outside the two enum members reaches this point.
                throw new System.NotImplementedException();
            }
            /// <summary>
            /// Builds a multi-line dump, one "name = value" line per field, for diagnostics.
            /// </summary>
            public override string ToString() {
                string text = "";
                text = text + "rewiredId = " + rewiredId + "\n";
                text = text + "instanceGuid = " + instanceGuid2 + "\n";
                text = text + "typeIdentifierGuid = " + typeIdentifierGuid + "\n";
                text = text + "lastInputManagerId = " + lastInputManagerId + "\n";
                text = text + "hardwareAxisCount = " + hardwareAxisCount + "\n";
                text = text + "hardwareButtonCount = " + hardwareButtonCount + "\n";
                text = text + "hardwareHatCount = " + hardwareHatCount + "\n";
                return text;
            }
        }
        public enum MatchCriteria : int {
            InstanceGuid = 0,
            TypeIdentifier = 1,
        }
        /// <summary>
        /// Walks the list backwards so each RemoveAt only shifts entries already visited. An entry
        /// goes if it shares either the id or the instance guid, except the one at skipIndex. A
        /// skipIndex that matches no index, such as -1, lets every match be removed.
        /// </summary>
        private void RemoveRecords(int rewiredId, System.Guid instanceGuid, int skipIndex) {
            for (int i = entries.Count - 1; i >= 0; i--) {
                if (i != skipIndex && (entries[i].rewiredId == rewiredId || entries[i].instanceGuid2 == instanceGuid)) {
                    entries.RemoveAt(i);
                }
            }
        }
        /// <summary>
        /// As an iterator, this runs nothing until enumerated. The count is read once when
        /// enumeration begins, and matches are yielded in list order.
        /// </summary>
        public System.Collections.Generic.IEnumerable<JoystickInputManager.ControllerMapRegistry.ControllerMapEntry> GetRecords(JoystickInputManager.ControllerMapRequest request, JoystickInputManager.ControllerMapRegistry.MatchCriteria criteria) {
            int recordCount = entries.Count;
            for (int i = 0; i < recordCount; i++) {
                if (entries[i].Matches(request, criteria)) {
                    JoystickInputManager.ControllerMapRegistry.ControllerMapEntry joystickIdRecord = entries[i];
                    yield return joystickIdRecord;
                }
            }
        }
        /// <summary>
        /// Each record's dump is followed by a blank line, and the total count comes first.
        /// </summary>
        public override string ToString() {
            string text = "";
            for (int i = 0; i < entries.Count; i++) {
                text = text + "Record " + i + ":\n" + entries[i].ToString() + "\n\n";
            }
            return "Joystick records: " + entries.Count + "\n" + text;
        }
    }
    private class DeviceInfo {
        public JoystickInputManager.ControllerMapRequest joystick;
        public DeviceInstance deviceInstance;

        /// <summary>
        /// Only pairs with both halves set count as complete.
        /// </summary>
        public bool IsComplete {
            get {
                return joystick != null && deviceInstance != null;
            }
        }
        public DeviceInfo(JoystickInputManager.ControllerMapRequest joystick, DeviceInstance deviceInstance) {
            this.joystick = joystick;
            this.deviceInstance = deviceInstance;
        }
        /// <summary>
        /// A null list gives an empty list rather than null. Incomplete pairs are dropped, and the
        /// rest keep their order.
        /// </summary>
        public static System.Collections.Generic.List<DeviceInstance> ToDeviceInstances(System.Collections.Generic.List<JoystickInputManager.DeviceInfo> infos) {
            if (infos == null) return new System.Collections.Generic.List<DeviceInstance>();
            System.Collections.Generic.List<DeviceInstance> list = new System.Collections.Generic.List<DeviceInstance>();
            for (int i = 0; i < infos.Count; i++) {
                if (infos[i].IsComplete) {
                    list.Add(infos[i].deviceInstance);
                }
            }
            return list;
        }
    }
    private class JoystickHolder {
        public InputDriver joystick;

        public JoystickHolder(InputDriver sdxJoystick) {
            joystick = sdxJoystick;
        }
    }
    /// <summary>
    /// Detects changes in a device's raw state by polling a native call and comparing its integer
    /// result with the last one seen.
    /// </summary>
    private class ControllerState {
        private RawDeviceState state;
        private RawStateFactory sizeInfo;
        private Rewired.Utils.Classes.Data.NativeBuffer buffer;
        private int lastValue;

        /// <summary>
        /// The struct's size field carries its own marshaled size. The buffer is sized by the
        /// factory, and that size is written at offset 0 before any read uses the buffer.
        /// </summary>
        public ControllerState() {
            state = new RawDeviceState()
            {
                size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(RawDeviceState)),
                flag1 = true,
                flag2 = true,
                flag3 = false,
                flag4 = true,
                handle = System.IntPtr.Zero
            };
            sizeInfo = RawStateFactory.Create();
            buffer = new Rewired.Utils.Classes.Data.NativeBuffer((int)sizeInfo.size);
            buffer.Write(sizeInfo.size, 0);
        }
        /// <summary>
        /// The comparison is against lastValue, which starts at 0 unless SetLastValue was called.
        /// Example: with lastValue 5, a read of 5 returns false, and a read of 7 returns true and
        /// stores 7.
        /// </summary>
        public bool HasChanged() {
            int value = ReadValue();
            if (value == lastValue) return false;
            lastValue = value;
            return true;
        }
        /// <summary>
        /// Sets the baseline directly, so the next HasChanged compares against this value without
        /// reading the device.
        /// </summary>
        public void SetLastValue(int value) {
            lastValue = value;
        }
        /// <summary>
        /// Any exception from the native call becomes 0. HasChanged treats that like any other
        /// value, so a failing read after a nonzero value reports one change.
        /// </summary>
        private int ReadValue() {
            try {
                int returnValue = RawInputNative.GetState(ref state, buffer);
                return returnValue;
            } catch {
                return 0;
            }
        }
    }
    private enum DeviceKind : int {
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
        Code28 = 28,
    }
}
