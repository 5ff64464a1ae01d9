/*
 * Helper types for the joystick input manager. DeltaRecordStore keeps a list of slots that tie a
 * hardware joystick instance to its assigned rewired id. UpsertRecord writes to that list and then
 * removes other slots that share the id or instance guid. ContainsMatch and FindMatch read it by
 * instance guid or by type guid, and the slot's element counts must also agree. DeviceRecord pairs
 * a joystick with its DirectInput device, and JoystickWrapper holds a controller source.
 * ConnectionNotifier polls a native device count and reports when it differs from the last value
 * it saw.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IJoystickPlatform {

    #region Inner Types

    // Records assigned rewired ids for hardware joystick instances
    private partial class DeltaRecordStore {

        /// <summary>
        /// A null device is ignored. Otherwise the first slot that matches by instance guid is
        /// overwritten, or a new slot is appended. Either way, after the prune no other slot shares
        /// the kept slot's rewired id or instance guid.
        /// </summary>
        public void UpsertRecord(JoystickDevice a) {
            if(a == null) {
                return;
            }
            int count = records.Count;
            for(int i = 0; i < count; i++) {
                // Matches also returns true when the rewired ids are equal, before any count or
                // guid check, so a slot with the same id is reused even if its guid differs.
                if(!records[i].Matches(a, AssignmentPhase.ByInstanceGuid)) {
                    continue;
                }
                records[i].RewiredId = a.rewiredId;
                records[i].InstanceGuid = a.instanceGuid;
                records[i].TypeGuid = a.identityHash;
                records[i].InputManagerId = a.inputManagerId;
                records[i].HardwareAxisCount = a.HardwareAxisCount;
                records[i].HardwareButtonCount = a.ButtonCount;
                records[i].HardwareHatCount = a.HardwareHatCount;
                // The prune runs after the overwrite so that its comparisons use the device's new
                // id and guid.
                PruneStaleRecords(a.rewiredId, a.instanceGuid, i);
                return;
            }

            records.Add(new AssignmentSlot() {
                RewiredId = a.rewiredId,
                InstanceGuid = a.instanceGuid,
                TypeGuid = a.identityHash,
                InputManagerId = a.inputManagerId,
                HardwareAxisCount = a.HardwareAxisCount,
                HardwareButtonCount = a.ButtonCount,
                HardwareHatCount = a.HardwareHatCount
            });
            // The new slot is the last element, so its index is Count - 1.
            PruneStaleRecords(a.rewiredId, a.instanceGuid, records.Count - 1);
        }

        /// <summary>
        /// This is a linear scan that stops at the first match, so list order decides which slot
        /// wins when several match.
        /// </summary>
        public bool ContainsMatch(JoystickDevice a, AssignmentPhase b) {
            int count = records.Count;
            for(int i = 0; i < count; i++) {
                if(records[i].Matches(a, b)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This uses the same scan as ContainsMatch but returns the slot itself, or null when
        /// nothing matches.
        /// </summary>
        public AssignmentSlot FindMatch(JoystickDevice a, AssignmentPhase b) {
            int count = records.Count;
            for(int i = 0; i < count; i++) {
                if(records[i].Matches(a, b)) {
                    return records[i];
                }
            }
            return null;
        }

        // Removes other records that share the rewired id or the instance guid of the kept record
        private void PruneStaleRecords(int rewiredId, System.Guid instanceGuid, int keepIndex) {
            // The loop walks backward so that RemoveAt does not shift indices it has yet to visit.
            // keepIndex stays correct because entries below it are only removed after the loop has
            // passed it.
            for(int i = records.Count - 1; i >= 0; i--) {
                if(i == keepIndex) {
                    continue;
                }
                // The continue stops a slot from being removed a second time. For example, if the
                // kept slot has id 3 and guid G, a slot with id 3 and guid H and a slot with id 5
                // and guid G are both removed.
                if(records[i].RewiredId == rewiredId) {
                    records.RemoveAt(i);
                    continue;
                }
                if(records[i].InstanceGuid == instanceGuid) {
                    records.RemoveAt(i);
                }
            }
        }

        public override string ToString() {
            string result = "";
            result += "Joystick records: " + records.Count + "\n";
            for(int i = 0; i < records.Count; i++) {
                result += "Record " + i + ":\n";
                result += records[i].ToString() + "\n\n";
            }
            return result;
        }

        public class AssignmentSlot {
            public int RewiredId;
            public System.Guid InstanceGuid;
            public System.Guid TypeGuid;
            public int InputManagerId;
            public int HardwareAxisCount;
            public int HardwareButtonCount;
            public int HardwareHatCount;

            /// <summary>
            /// An equal rewired id matches at once. Otherwise the axis, button and hat counts must
            /// all be equal, and the phase then picks whether instance guid or type guid
            /// (identityHash) is compared. Any other phase value gives false. For example, counts
            /// of 6/12/1 against 6/12/0 fail at the hat check.
            /// </summary>
            public bool Matches(JoystickDevice a, AssignmentPhase b) {
                if(a.rewiredId == RewiredId) {
                    return true;
                }
                // continue checking only if the other's hardware element counts are as expected
                if(HardwareAxisCount == a.HardwareAxisCount) {
                    if(HardwareButtonCount != a.ButtonCount) {
                        return false;
                    }
                    if(HardwareHatCount != a.HardwareHatCount) {
                        return false;
                    }
                    return
                        b == AssignmentPhase.ByInstanceGuid ?
                        InstanceGuid == a.instanceGuid :
                        b == AssignmentPhase.ByTypeGuid ?
                        TypeGuid == a.identityHash : false;
                } else {
                    return false;
                }
            }
            public override string ToString() {
                string result = "";
                result += "rewiredId = " + RewiredId + "\n";
                result += "instanceGuid = " + InstanceGuid + "\n";
                result += "typeIdentifierGuid = " + TypeGuid + "\n";
                result += "lastInputManagerId = " + InputManagerId + "\n";
                result += "hardwareAxisCount = " + HardwareAxisCount + "\n";
                result += "hardwareButtonCount = " + HardwareButtonCount + "\n";
                result += "hardwareHatCount = " + HardwareHatCount + "\n";
                return result;
            }
        }

        // Joystick data uniqueness mask
        public enum AssignmentPhase {
            ByInstanceGuid = 0,
            ByTypeGuid = 1,
        }
    }

    // Joystick snapshot class
    class DeviceRecord {
        public JoystickDevice Joystick;
        public DirectInputDevice DeviceInstance;

        /// <summary>
        /// This is true only when both the joystick and the device instance are set.
        /// </summary>
        public bool IsComplete {
            get { return Joystick != null && DeviceInstance != null; }
        }

        public DeviceRecord(JoystickDevice joystick, DirectInputDevice deviceInstance) {
            Joystick = joystick;
            DeviceInstance = deviceInstance;
        }

        // Returns the device instances of the complete records
        public static List<DirectInputDevice> SelectDeviceInstances(List<DeviceRecord> input) {
            // Null input gives an empty list, not null.
            if(input == null) {
                return new List<DirectInputDevice>();
            }

            List<DirectInputDevice> result = new List<DirectInputDevice>();
            int totalCount = input.Count;
            for(int i = 0; i < totalCount; i++) {
                // Incomplete records are skipped, and the order of the rest is kept.
                if(input[i].IsComplete) {
                    result.Add(input[i].DeviceInstance);
                }
            }
            return result;
        }
    }

    // Wrapper for a controller source
    class JoystickWrapper {
        public ControllerSource Device;

        public JoystickWrapper(ControllerSource sdxJoystick) { Device = sdxJoystick; }
    }

    /// <summary>
    /// This detects device connection changes by comparing a native device count between polls. The
    /// header, info and buffer are built once and reused for every query.
    /// </summary>
    private class ConnectionNotifier {
        private NativeJoystickInterop.StateHeader Header;
        private NativeJoystickInterop.StateInfo Info;
        private Rewired.Utils.Classes.Data.NativeBuffer StateBuffer;
        private int lastCounter;

        public ConnectionNotifier() {

            // Size is taken from the marshalled struct. The flags ask for authenticated,
            // remembered and connected devices and leave out unknown ones.
            Header = new NativeJoystickInterop.StateHeader() {
                    Size = (uint)Marshal.SizeOf(typeof(NativeJoystickInterop.StateHeader)),
                    returnAuthenticated = true,
                    returnRemembered = true,
                    returnUnknown = false,
                    returnConnected = true,
                    handle = System.IntPtr.Zero
                };

            Info = NativeJoystickInterop.StateInfo.CreateDefaultHeader();
            // The buffer is sized to Info.Size, and that size is written at its start.
            StateBuffer = new Rewired.Utils.Classes.Data.NativeBuffer((int)Info.Size);
            StateBuffer.Write(Info.Size, 0);
        }

        /// <summary>
        /// The stored count is updated whenever a change is found, so each change is reported once.
        /// For example, if the last count was 2, a read of 3 returns true and stores 3, and the
        /// next read of 3 returns false. lastCounter starts at 0, so a nonzero first read counts as
        /// a change.
        /// </summary>
        public bool HasChanged() {
            int state = ReadCounter();
            if(state == lastCounter) {
                return false;
            } else {
                lastCounter = state;
                return true;
            }
        }

        /// <summary>
        /// This sets the baseline, so the next HasChanged reports only counts that differ from it.
        /// </summary>
        public void SetLastCounter(int a) {
            lastCounter = a;
        }

        private int ReadCounter() {
            try {
                int returnValue = NativeStateQuery.GetDeviceCount(ref Header, StateBuffer);
                return returnValue;
            } catch {
                return 0;
            }
        }

    }

    /// <summary>
    /// Each member's value is the number in its name, from 17 to 28.
    /// </summary>
    enum ButtonCode {
        ButtonSlot17 = 17,
        ButtonSlot18 = 18,
        ButtonSlot19 = 19,
        ButtonSlot20 = 20,
        ButtonSlot21 = 21,
        ButtonSlot22 = 22,
        ButtonSlot23 = 23,
        ButtonSlot24 = 24,
        ButtonSlot25 = 25,
        ButtonSlot26 = 26,
        ButtonSlot27 = 27,
        ButtonSlot28 = 28,
    }

    #endregion
}
