/*
 * Keeps a registry of controller records and decides whether an incoming device event belongs to a
 * stored slot. It first checks the Rewired id, then the hardware axis, button and hat counts, then
 * an instance or type GUID. Device events are paired with device instances, and only complete
 * pairs are passed on. A monitor polls an integer state value and reports when it changes between
 * polls.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using SlimMath;
using Rewired;
using Rewired.Internal;
using Rewired.Data;
using Rewired.Config;
using Rewired.Interfaces;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;
internal partial class DirectInputManager : PlatformInputManager, IInputManagerPlatform
{
    private partial class ControllerRegistry
    {
        /// <summary>
        /// Removes every entry, except the one at keepIndex, whose Rewired id or instance GUID
        /// equals the given ones. An out-of-range keepIndex such as -1 spares nothing.
        /// </summary>
        private void RemoveRecords(int rewiredId, Guid instanceGuid, int keepIndex)
        {
            // Iterating from the end means RemoveAt only shifts entries that have already been
            // visited, so no entry is skipped.
            for (int index = entries.Count - 1; index >= 0; index--)
            {
                if (index == keepIndex)
                {
                    continue;
                }
                // Either field matching is enough, so one call can drop several records that share
                // only one of the two identifiers.
                if (entries[index].RewiredId == rewiredId || entries[index].InstanceGuid == instanceGuid)
                {
                    entries.RemoveAt(index);
                }
            }
        }
        public override string ToString()
        {
            string text = "";
            // Builds a dump with a header holding the record count, then one block per record,
            // separated by blank lines.
            text = text + "Joystick records: " + entries.Count + "\n";
            for (int index = 0; index < entries.Count; index++)
            {
                text = text + "Record " + index + ":\n" + entries[index].ToString() + "\n\n";
            }
            return text;
        }
        /// <summary>
        /// One remembered controller, holding its identifiers and the hardware input counts used by
        /// Matches.
        /// </summary>
        public class ControllerSlot
        {
            public int RewiredId;
            public Guid InstanceGuid;
            public Guid TypeIdentifierGuid;
            public int LastInputManagerId;
            public int HardwareAxisCount;
            public int HardwareButtonCount;
            public int HardwareHatCount;
            /// <summary>
            /// An equal Rewired id matches at once, even if the counts differ. Otherwise all three
            /// counts must be equal before any GUID is compared. For example, a slot with 4 axes,
            /// 12 buttons and 1 hat does not match an event with 4, 12 and 0.
            /// </summary>
            public bool Matches(DirectInputManager.DeviceInputEvent device, ControllerRegistry.EntryMatchMode matchMode)
            {
                if (device.rewiredId == RewiredId)
                {
                    return true;
                }
                if (device.hardwareAxisCount != HardwareAxisCount)
                {
                    return false;
                }
                if (device.ButtonCount != HardwareButtonCount)
                {
                    return false;
                }
                if (device.HatCount != HardwareHatCount)
                {
                    return false;
                }
                switch (matchMode)
                {
                case ControllerRegistry.EntryMatchMode.ByInstanceGuid:
                    return InstanceGuid == device.instanceGuid;
                // Any mode other than ByInstanceGuid, including ByTypeGuid, compares the type GUID
                // with the event's stable GUID.
                default:
                    return TypeIdentifierGuid == device.stableGuid;
                }
            }
            public override string ToString()
            {
                string result = "";
                return result + "rewiredId = " + RewiredId + "\n" + "instanceGuid = " + InstanceGuid + "\n" + "typeIdentifierGuid = " + TypeIdentifierGuid + "\n" + "lastInputManagerId = " + LastInputManagerId + "\n" + "hardwareAxisCount = " + HardwareAxisCount + "\n" + "hardwareButtonCount = " + HardwareButtonCount + "\n" + "hardwareHatCount = " + HardwareHatCount + "\n";
            }
        }
        public enum EntryMatchMode
        {
            ByInstanceGuid,
            ByTypeGuid
        }
    }
    /// <summary>
    /// Pairs a device event with its device instance. IsComplete requires both of them to be
    /// non-null.
    /// </summary>
    private class DeviceGroup
    {
        public DirectInputManager.DeviceInputEvent Joystick;
        public IDirectInputDevice DeviceInstance;
        public bool IsComplete
        {
            get
            {
                return Joystick != null && DeviceInstance != null;
            }
        }
        public DeviceGroup(DirectInputManager.DeviceInputEvent joystick, IDirectInputDevice deviceInstance)
        {
            Joystick = joystick;
            DeviceInstance = deviceInstance;
        }
        /// <summary>
        /// A null list gives an empty result rather than null. Incomplete groups are left out, so
        /// the result can be shorter than the input.
        /// </summary>
        public static List<IDirectInputDevice> GetDeviceInstances(List<DirectInputManager.DeviceGroup> groups)
        {
            if (groups == null)
            {
                return new List<IDirectInputDevice>();
            }
            List<IDirectInputDevice> result = new List<IDirectInputDevice>();
            for (int index = 0; index < groups.Count; index++)
            {
                if (groups[index].IsComplete)
                {
                    result.Add(groups[index].DeviceInstance);
                }
            }
            return result;
        }
    }
    /// <summary>
    /// Detects changes in a polled value by remembering the last value that was read. HasNewValue
    /// both tests for a change and stores the new value, so a second call without a change returns
    /// false.
    /// </summary>
    private class ControllerChangeMonitor
    {
        private RawInputInterop.RawDeviceRegistration descriptor;
        private RawInputInterop.RawDeviceLayout layout;
        private NativeBuffer buffer;
        private int lastValue;
        public ControllerChangeMonitor()
        {
            descriptor = new RawInputInterop.RawDeviceRegistration
            {
                Size = (uint)Marshal.SizeOf(typeof(RawInputInterop.RawDeviceRegistration)),
                JnudkGEeacLxezTvCnLpOAJzwvL = true,
                MCrBbmEMQKfkrUNWMOXAANWASrGZ = true,
                iRzbpZQSCDQOizCTPzhoGapBynX = false,
                LHzXhKYVumFIShyUxEanItzmfkD = true,
                Handle = IntPtr.Zero
            };
            // The buffer is sized from the layout, and layout.Size is written into it once here,
            // before any read.
            layout = RawInputInterop.RawDeviceLayout.Create();
            buffer = new NativeBuffer((int)layout.Size);
            buffer.Write(layout.Size, 0);
        }
        public bool HasNewValue()
        {
            int value = ReadValue();
            if (value == lastValue)
            {
                return false;
            }
            lastValue = value;
            return true;
        }
        /// <summary>
        /// Sets the baseline directly, so the next HasNewValue compares against this value instead
        /// of the last one that was read.
        /// </summary>
        public void SetLastValue(int value)
        {
            lastValue = value;
        }
        /// <summary>
        /// Any exception is turned into 0. If the stored value was nonzero, a failed read is
        /// reported once as a change.
        /// </summary>
        private int ReadValue()
        {
            int result;
            try
            {
                int value = DeviceMappingLookup.GetState(ref descriptor, buffer);
                result = value;
            }
            catch
            {
                result = 0;
            }
            return result;
        }
    }
    /// <summary>
    /// Numbering starts at 17, and the later members follow in order, so Slot28 is 28.
    /// </summary>
    private enum ButtonSlot
    {
        Slot17 = 17,
        Slot18,
        Slot19,
        Slot20,
        Slot21,
        Slot22,
        Slot23,
        Slot24,
        Slot25,
        Slot26,
        Slot27,
        Slot28
    }
}
