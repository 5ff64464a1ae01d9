/*
 * Computes per-frame changes in a joystick's state and keeps a registry of known joystick devices.
 * StateDelta subtracts the previous snapshot from the current one across every axis, slider, hat,
 * button and motion channel, flags whether anything moved, and advances the previous snapshot only
 * on change. DeviceInfoCollection stores one DeviceDescriptor per device, updating a matching
 * record or appending a new one. After either, it prunes other records that share the same rewired
 * id or instance guid. Lookups use DeviceDescriptor.Matches, where an equal rewired id always wins
 * and otherwise the axis, button and hat counts must agree before the guid check for the chosen
 * mode.
 */
using System;
using System.Collections.Generic;

internal partial class DevicePlatformInput : Rewired.PlatformInputManager, IBindable {

    #region Joysticks

    private partial class StateDelta {

        /// <summary>
        /// Stamps the call time, then fills delta with current minus previous for every channel.
        /// For example, current.x 0.5 against previous.x 0.2 gives delta.x 0.3.
        /// </summary>
        public void ComputeDelta(double time) {
            timestamp = time;

            delta.x = current.x - previous.x;
            delta.y = current.y - previous.y;
            delta.z = current.z - previous.z;
            delta.rotationX = current.rotationX - previous.rotationX;
            delta.rotationY = current.rotationY - previous.rotationY;
            delta.rotationZ = current.rotationZ - previous.rotationZ;
            // Array loops are bounded by the current arrays, so previous and delta must hold at
            // least as many elements in each channel.
            for(int i = 0; i < current.sliders.Length; i++) {
                delta.sliders[i] = current.sliders[i] - previous.sliders[i];
            }
            for(int i = 0; i < current.povs.Length; i++) {
                delta.povs[i] = current.povs[i] - previous.povs[i];
            }
            for(int i = 0; i < current.buttons.Length; i++) {
                // Buttons have no numeric difference, so their delta is a changed flag, true when
                // pressed state differs in either direction.
                delta.buttons[i] = current.buttons[i] != previous.buttons[i];
            }

            delta.velocityX = current.velocityX - previous.velocityX;
            delta.velocityY = current.velocityY - previous.velocityY;
            delta.velocityZ = current.velocityZ - previous.velocityZ;
            delta.angularVelocityX = current.angularVelocityX - previous.angularVelocityX;
            delta.angularVelocityY = current.angularVelocityY - previous.angularVelocityY;
            delta.angularVelocityZ = current.angularVelocityZ - previous.angularVelocityZ;
            for(int i = 0; i < current.velocitySliders.Length; i++) {
                delta.velocitySliders[i] = current.velocitySliders[i] - previous.velocitySliders[i];
            }

            delta.accelerationX = current.accelerationX - previous.accelerationX;
            delta.accelerationY = current.accelerationY - previous.accelerationY;
            delta.accelerationZ = current.accelerationZ - previous.accelerationZ;
            delta.angularAccelerationX = current.angularAccelerationX - previous.angularAccelerationX;
            delta.angularAccelerationY = current.angularAccelerationY - previous.angularAccelerationY;
            delta.angularAccelerationZ = current.angularAccelerationZ - previous.angularAccelerationZ;
            for(int i = 0; i < current.accelerationSliders.Length; i++) {
                delta.accelerationSliders[i] = current.accelerationSliders[i] - previous.accelerationSliders[i];
            }

            delta.forceX = current.forceX - previous.forceX;
            delta.forceY = current.forceY - previous.forceY;
            delta.forceZ = current.forceZ - previous.forceZ;
            delta.torqueX = current.torqueX - previous.torqueX;
            delta.torqueY = current.torqueY - previous.torqueY;
            delta.torqueZ = current.torqueZ - previous.torqueZ;
            for(int i = 0; i < current.forceSliders.Length; i++) {
                delta.forceSliders[i] = current.forceSliders[i] - previous.forceSliders[i];
            }

            // When nothing differs, previous is left alone and lastTime keeps the time of the last
            // real change while timestamp still advances. Both snapshots already compare equal on
            // every channel in that case.
            hasChanged = HasNonZeroDelta();
            if(hasChanged) {
                lastTime = time;
                // Advancing previous here makes the next call measure change since this frame
                // rather than since an older one.
                previous.CopyFrom(current);
            }
        }

        /// <summary>
        /// Takes over another delta's timestamp, previous snapshot and delta values. This object's
        /// current, hasChanged and lastTime are not touched.
        /// </summary>
        public void Merge(StateDelta other) {
            timestamp = other.timestamp;
            previous.CopyFrom(other.previous);
            delta.CopyFrom(other.delta);
        }

        /// <summary>
        /// Returns true on the first nonzero channel or changed button, in the same channel order
        /// ComputeDelta writes them. It returns false only when every channel is zero.
        /// </summary>
        private bool HasNonZeroDelta() {
            if(delta.x != 0) return true;
            if(delta.y != 0) return true;
            if(delta.z != 0) return true;
            if(delta.rotationX != 0) return true;
            if(delta.rotationY != 0) return true;
            if(delta.rotationZ != 0) return true;
            for(int i = 0; i < current.sliders.Length; i++) {
                if(delta.sliders[i] != 0) return true;
            }
            for(int i = 0; i < current.povs.Length; i++) {
                if(delta.povs[i] != 0) return true;
            }
            for(int i = 0; i < current.buttons.Length; i++) {
                if(delta.buttons[i]) return true;
            }

            if(delta.velocityX != 0) return true;
            if(delta.velocityY != 0) return true;
            if(delta.velocityZ != 0) return true;
            if(delta.angularVelocityX != 0) return true;
            if(delta.angularVelocityY != 0) return true;
            if(delta.angularVelocityZ != 0) return true;
            for(int i = 0; i < current.velocitySliders.Length; i++) {
                if(delta.velocitySliders[i] != 0) return true;
            }

            if(delta.accelerationX != 0) return true;
            if(delta.accelerationY != 0) return true;
            if(delta.accelerationZ != 0) return true;
            if(delta.angularAccelerationX != 0) return true;
            if(delta.angularAccelerationY != 0) return true;
            if(delta.angularAccelerationZ != 0) return true;
            for(int i = 0; i < current.accelerationSliders.Length; i++) {
                if(delta.accelerationSliders[i] != 0) return true;
            }

            if(delta.forceX != 0) return true;
            if(delta.forceY != 0) return true;
            if(delta.forceZ != 0) return true;
            if(delta.torqueX != 0) return true;
            if(delta.torqueY != 0) return true;
            if(delta.torqueZ != 0) return true;
            for(int i = 0; i < current.forceSliders.Length; i++) {
                if(delta.forceSliders[i] != 0) return true;
            }
            return false;
        }
    }

    private partial class DeviceInfoCollection {

        /// <summary>
        /// Holds device records in insertion order; after AddOrUpdate, no other record shares the
        /// added device's rewired id or instance guid.
        /// </summary>
        private List<DeviceDescriptor> records;

        public DeviceInfoCollection() {
            this.records = new List<DeviceDescriptor>();
        }

        /// <summary>
        /// A null device is ignored. Only the first record that matches in Exact mode is updated in
        /// place; otherwise a new record is appended.
        /// </summary>
        public void AddOrUpdate(DeviceFilter device) {
            if(device == null) return;

            // Replace overlapping device record with new one
            for(int i = records.Count, j = 0; j < i; j++) {
                // Exact mode still accepts a record whose PlayerId equals the device's rewired id
                // even if its guid or counts differ, so a reconnected id overwrites its old
                // record.
                if(records[j].Matches(device, MatchMode.Exact)) {
                    records[j].PlayerId = device.rewiredId;
                    records[j].InstanceGuid = device.instanceGuid;
                    records[j].HardwareTypeGuid = device.hardwareTypeGuid;
                    records[j].InputManagerId = device.inputManagerId;
                    records[j].HardwareAxisCount = device.hardwareAxisCount;
                    records[j].HardwareButtonCount = device.hardwareButtonCount;
                    records[j].HardwareHatCount = device.hardwareHatCount;

                    // Delete all matching overlapping records
                    RemoveDuplicates(device.rewiredId, device.instanceGuid, j);
                    return;
                }
            }

            // Example: records hold one entry with InstanceGuid G but a different axis count. A
            // device with id 7 and guid G fails Matches, so it is appended here. The call below
            // then removes the older G entry, leaving one record.
            records.Add(new DeviceDescriptor() {
                PlayerId = device.rewiredId,
                InstanceGuid = device.instanceGuid,
                HardwareTypeGuid = device.hardwareTypeGuid,
                InputManagerId = device.inputManagerId,
                HardwareAxisCount = device.hardwareAxisCount,
                HardwareButtonCount = device.hardwareButtonCount,
                HardwareHatCount = device.hardwareHatCount
            });
            // The new record is last, so its index is Count minus one.
            RemoveDuplicates(device.rewiredId, device.instanceGuid, records.Count - 1);
        }

        /// <summary>
        /// Returns true as soon as any record matches under the given mode, and false for an empty
        /// collection.
        /// </summary>
        public bool Contains(DeviceFilter device, MatchMode matchMode) {
            for(int i = records.Count, j = 0; j < i; j++) {
                if(records[j].Matches(device, matchMode)) return true;
            }
            return false;
        }

        /// <summary>
        /// Evaluated lazily: the loop runs as the caller enumerates, against the record count read
        /// when enumeration begins.
        /// </summary>
        public IEnumerable<DeviceDescriptor> FindMatches(DeviceFilter device, MatchMode matchMode) {
            for(int i = records.Count, j = 0; j < i; j++) {
                if(records[j].Matches(device, matchMode)) yield return records[j];
            }
        }

        /// <summary>
        /// Removes all device records where rewiredId or instanceGuid is the same as a record that was just linked (by index).
        /// </summary>
        private void RemoveDuplicates(int rewiredId, Guid instanceGuid, int retainedRecordIndex) {
            // Iterating from the end keeps the retained index valid. Removals above it happen
            // before it is reached, and removals below it come after it has been skipped.
            for(int i = records.Count - 1; i >= 0; i--) {
                if(i == retainedRecordIndex) continue;
                if(records[i].PlayerId == rewiredId || records[i].InstanceGuid == instanceGuid) {
                    records.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Builds a multi-line dump headed by the record count, with each record's ToString output
        /// separated by a blank line.
        /// </summary>
        public override string ToString() {
            string text = "";
            text += "Joystick records: " + records.Count + "\n";
            for(int i = 0; i < records.Count; i++) {
                text += "Record " + i + ":\n";
                text += records[i].ToString() + "\n\n";
            }

            return text;
        }

        public partial class DeviceDescriptor {
            /// <summary>
            /// Stores the device's rewiredId, which Matches compares first.
            /// </summary>
            public int PlayerId;
            public Guid InstanceGuid;
            public Guid HardwareTypeGuid;
            public int InputManagerId;
            public int HardwareAxisCount;
            public int HardwareButtonCount;
            public int HardwareHatCount;

            /// <summary>
            /// Decides in a fixed order: an equal id returns true at once, any differing hardware
            /// count returns false, and only then is a guid compared.
            /// </summary>
            public bool Matches(DeviceFilter device, MatchMode matchMode) {
                if(device.rewiredId == this.PlayerId) return true;
                if(HardwareAxisCount != device.hardwareAxisCount) return false;
                if(HardwareButtonCount != device.hardwareButtonCount) return false;
                if(HardwareHatCount != device.hardwareHatCount) return false;
                // Exact compares the per-instance guid, while Approximate accepts any device with
                // the same hardware type guid and identical counts.
                switch(matchMode) {
                    case MatchMode.Exact:
                        return InstanceGuid == device.instanceGuid;
                    case MatchMode.Approximate:
                        return HardwareTypeGuid == device.hardwareTypeGuid;
                    default:
                        // Any MatchMode other than Exact or Approximate that reaches this point
                        // throws.
                        throw new NotImplementedException();
                }
            }
        }
    }

    #endregion
}
