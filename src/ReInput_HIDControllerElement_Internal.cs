/*
 * Records native input as event objects, each stamped with an id from one static counter shared by
 * every InputEventBase subclass. An input event copies report fields, then resolves its element
 * key through a device; it can be moved to another device by native handle, or detached. A device
 * event copies a native record, either from a struct or through a pointer.
 */
using System;

#pragma warning disable 1591

#region InputEvents

    internal abstract class InputEventBase {

        public uint EventId;
        public float Timestamp;
        /// <summary>
        /// Because it is static, ids rise across input and device events together.
        /// </summary>
        private static uint nextEventId;

        public void AssignEventId() {
            uint id;
            // uint.MaxValue is never handed out: at that point the event gets 0 and the counter
            // restarts at 0, so the next event also gets 0.
            if(nextEventId != uint.MaxValue) {
                id = nextEventId;
                nextEventId = id + 1u;
            }
            else {
                id = 0u;
                nextEventId = id;
            }
            this.EventId = id;
        }

        public override string ToString() {
            string text = "";
            text = text + "eventId: " + EventId + "\n";
            text = text + "timestamp: " + Timestamp + "\n";
            return text;
        }

        protected InputEventBase() { }
    }

    internal class NativeInputEvent : InputEventBase {

        public int ReportId;
        public int DataIndex;
        public IntPtr NativeHandle;
        public int BitIndex;
        private HidDevice.ElementKey elementKey;
        private HidDevice device;

        public IntPtr Handle {
            get {
                // With no device attached, as after Reset or a failed Reattach, the handle is
                // IntPtr.Zero.
                if(device == null) return IntPtr.Zero;
                return device.GetElementHandle(elementKey);
            }
        }

        public NativeInputEvent() { }

        // Gets the input data from the report and the device
        public bool Capture(ref ReportData reportData, HidDevice device) {
            this.ReportId = reportData.ReportId;
            this.DataIndex = reportData.DataIndex;
            this.NativeHandle = reportData.NativeHandle;
            this.BitIndex = reportData.BitIndex;
            // BitIndex also serves as the element index for the key lookup.
            int elemIndex = reportData.BitIndex;
            // An index above ElementCount returns here, before the device is stored.
            if(elemIndex > device.ElementCount) return false; // invalid element index

            this.device = device;
            // The device is stored before the lookup, so it stays set even if the lookup fails.
            // Only success assigns an event id, and Timestamp is not set here.
            if(!device.TryGetElementKey(reportData.DeviceHandle, elemIndex, out elementKey)) return false;

            AssignEventId();
            return true;
        }

        // Moves the element reference over to another device
        public bool Reattach(HidDevice device) {
            if(device != null && this.device != null) {
                HidDevice previousDevice = this.device;
                this.device = device;
                IntPtr elementHandle;
                // The native handle is taken from the old device by key, then a key is rebuilt in
                // the new device from that handle and the old key's index. this.device has already
                // switched, so any failure falls through to the detach below.
                if(previousDevice.TryGetElementHandle(elementKey, out elementHandle) && device.TryGetElementKey(elementHandle, elementKey.Index, out elementKey)) return true;
            }
            this.device = null;
            this.elementKey = default(HidDevice.ElementKey);
            return false;
        }

        public void Reset() {
            this.device = null;
            // The key is set to Empty2, whereas a failed Reattach sets it to default.
            this.elementKey = HidDevice.ElementKey.Empty2;
        }
    }

    internal class NativeDeviceEvent : InputEventBase {

        public DeviceRef Device;
        public uint Flags;
        public IntPtr NativeHandle;
        public uint DataLength;
        public ElementKind ElementType;
        public int ElementIndex;
        public int ReportCount;
        public int ValueOffset;

        public void Capture(ref NativeEventData2 data) {
            Device = data.Device;
            Flags = data.Flags;
            NativeHandle = data.NativeHandle;
            DataLength = data.DataLength;
            ElementType = data.ElementType;
            ElementIndex = data.ElementIndex;
            ReportCount = data.ReportCount;
            ValueOffset = data.ValueOffset;
            // Only this overload stamps Timestamp from ReInput.realTime; the pointer overload
            // leaves it unchanged.
            Timestamp = Rewired.ReInput.realTime;
            AssignEventId();
        }

        /// <summary>
        /// The record pointer must be valid, because every field is read straight from its header
        /// and data.
        /// </summary>
        public unsafe void Capture(NativeEventRecord* record) {
            Device = (DeviceRef)record->Header.Info.Source.Device;
            Flags = record->Header.Info.Flags;
            NativeHandle = record->Data.NativeHandle;
            DataLength = record->Header.Info.DataLength;
            ElementType = (ElementKind)record->Header.Info.ElementType;
            ElementIndex = record->Header.Info.Source.ElementIndex;
            ReportCount = record->Header.Info.ReportCount;
            ValueOffset = record->Header.Info.ValueOffset;
            AssignEventId();
        }

        public NativeDeviceEvent() { }
    }
#endregion
