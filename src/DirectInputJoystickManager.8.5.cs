/*
 * Holds nested helper types a DirectInput joystick manager uses to remember devices, pair them
 * with native instances and poll for connection changes. DeviceRegistry records keep an id, two
 * GUIDs and hardware counts. Matches decides whether a live joystick corresponds to a record, and
 * RemoveMatchingRecords prunes other records sharing an id or instance GUID. DirectInputDevice
 * pairs a platform joystick with its DeviceInstance, and ConnectionMonitor polls a native device
 * count, reporting when it differs from the last value seen.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils.Classes.Data;

internal partial class DirectInputJoystickManager : PlatformInputManager, IJoystickManager
{
    private partial class DeviceRegistry
    {
        /// <summary>
        /// Chooses which stored GUID Matches compares once the id check has failed and the stored
        /// counts agree.
        /// </summary>
        public enum AssignmentMode
        {
            Instance,
            TypeIdentifier
        }
        public class DeviceEntry
        {
            public int RewiredId;
            public Guid InstanceGuid;
            public Guid TypeIdentifierGuid;
            public int LastInputManagerId;
            public int HardwareAxisCount;
            public int HardwareButtonCount;
            public int HardwareHatCount;
            /// <summary>
            /// An equal Rewired id wins outright, so a known device matches even if its counts or
            /// GUIDs differ. Otherwise any mismatch among the three stored count fields rejects the
            /// entry before a GUID is compared.
            /// </summary>
            public bool Matches(DirectInputJoystickManager.JoystickDevice joystick, DirectInputJoystickManager.DeviceRegistry.AssignmentMode mode)
            {
                if (joystick.rewiredId == RewiredId)
                {
                    return true;
                }
                if (HardwareAxisCount != joystick.productVendor)
                {
                    return false;
                }
                if (HardwareButtonCount != joystick.buttonCount)
                {
                    return false;
                }
                if (HardwareHatCount != joystick.hatCount)
                {
                    return false;
                }
                // An enum value outside the two declared members throws rather than returning
                // false.
                switch (mode)
                {
                    case DirectInputJoystickManager.DeviceRegistry.AssignmentMode.Instance:
                        return InstanceGuid == joystick.instanceGuid;
                    case DirectInputJoystickManager.DeviceRegistry.AssignmentMode.TypeIdentifier:
                        return TypeIdentifierGuid == joystick.layoutHash;
                    default:
                        throw new NotImplementedException();
                }
            }
            public override string ToString()
            {
                string text = "";
                text = text + "rewiredId = " + RewiredId + "\n";
                text = text + "instanceGuid = " + InstanceGuid + "\n";
                text = text + "typeIdentifierGuid = " + TypeIdentifierGuid + "\n";
                text = text + "lastInputManagerId = " + LastInputManagerId + "\n";
                text = text + "hardwareAxisCount = " + HardwareAxisCount + "\n";
                text = text + "hardwareButtonCount = " + HardwareButtonCount + "\n";
                return text + "hardwareHatCount = " + HardwareHatCount + "\n";
            }
        }
        /// <summary>
        /// Deletes every record, except the one at excludeIndex, whose Rewired id or instance GUID
        /// equals the given one. This leaves a single record per device when the record at
        /// excludeIndex is the one being kept.
        /// </summary>
        private void RemoveMatchingRecords(int rewiredId, Guid instanceGuid, int excludeIndex)
        {
            // Walking backwards means RemoveAt only shifts indices already visited, so
            // excludeIndex still points at the same record throughout. For example, with ids [5,
            // 3, 5] and a call (5, g, 0), index 2 is removed, index 1 stays unless its GUID is g,
            // and index 0 is skipped.
            int num = entries.Count - 1;
            while (num >= 0)
            {
                if (num != excludeIndex)
                {
                    if (entries[num].RewiredId == rewiredId || entries[num].InstanceGuid == instanceGuid)
                    {
                        entries.RemoveAt(num);
                    }
                }
                num--;
            }
        }
        public override string ToString()
        {
            string text = "";
            text = text + "Joystick records: " + entries.Count + "\n";
            for (int i = 0; i < entries.Count; i++)
            {
                text = text + "Record " + i + ":\n";
                text = text + entries[i].ToString() + "\n\n";
            }
            return text;
        }
    }
    private class DirectInputDevice
    {
        public JoystickDevice PlatformJoystick;
        public DeviceInstance Instance;
        /// <summary>
        /// A pair missing either half is never handed out by CollectDeviceInstances.
        /// </summary>
        public bool IsComplete
        {
            get
            {
                return PlatformJoystick != null && Instance != null;
            }
        }
        public DirectInputDevice(JoystickDevice joystick, DeviceInstance deviceInstance)
        {
            PlatformJoystick = joystick;
            Instance = deviceInstance;
        }
        /// <summary>
        /// Returns a new list of the DeviceInstance of each complete pair, in input order; a null
        /// input gives an empty list rather than null.
        /// </summary>
        public static List<DeviceInstance> CollectDeviceInstances(List<DirectInputDevice> devices)
        {
            if (devices == null)
            {
                return new List<DeviceInstance>();
            }
            List<DeviceInstance> list = new List<DeviceInstance>();
            for (int j = 0; j < devices.Count; j++)
            {
                if (devices[j].IsComplete)
                {
                    list.Add(devices[j].Instance);
                }
            }
            return list;
        }
    }
    private class ConnectionMonitor
    {
        private DirectInputInterop.DataFormat dataFormat;
        private DirectInputInterop.DataFormatFactory formatInfo;
        private NativeBuffer stateBuffer;
        private int lastState;
        /// <summary>
        /// Fills dataFormat's size from its marshalled struct size and sets its flags, then
        /// allocates stateBuffer at formatInfo.size bytes and writes that size into it before any
        /// ReadState call uses it.
        /// </summary>
        public ConnectionMonitor()
        {
            dataFormat = new DirectInputInterop.DataFormat
            {
                size = (uint)Marshal.SizeOf(typeof(DirectInputInterop.DataFormat)),
                returnAuthenticated = true,
                returnRemembered = true,
                returnUnknown = false,
                returnConnected = true,
                handle = IntPtr.Zero
            };
            formatInfo = DirectInputInterop.DataFormatFactory.Create();
            stateBuffer = new NativeBuffer((int)formatInfo.size);
            stateBuffer.Write(formatInfo.size, 0);
        }
        /// <summary>
        /// Returns true only when the polled count differs from lastState, and stores the new
        /// count. Because lastState starts at 0, the first poll reports a change if any device is
        /// counted; with lastState 2, a read of 3 returns true, and a second read of 3 returns
        /// false.
        /// </summary>
        public bool HasStateChanged()
        {
            int num = ReadState();
            if (num == lastState)
            {
                return false;
            }
            lastState = num;
            return true;
        }
        /// <summary>
        /// Lets the caller set the baseline so the next HasStateChanged compares against it.
        /// </summary>
        public void SetLastState(int state)
        {
            lastState = state;
        }
        /// <summary>
        /// Any exception from the native call is reported as a count of 0, so a failing call after
        /// a nonzero count shows up as a change.
        /// </summary>
        private int ReadState()
        {
            int result;
            try
            {
                int num = DirectInputApi.GetDeviceCount(ref dataFormat, stateBuffer);
                result =  num;
            }
            catch
            {
                result = 0;
            }
            return result;
        }
    }
    /// <summary>
    /// Members after the first take consecutive values, so the last one is 28.
    /// </summary>
    private enum ControllerKind
    {
        ObjectKindSlot17 = 17,
        ObjectKindSlot18,
        ObjectKindSlot19,
        ObjectKindSlot20,
        ObjectKindSlot21,
        ObjectKindSlot22,
        ObjectKindSlot23,
        ObjectKindSlot24,
        ObjectKindSlot25,
        ObjectKindSlot26,
        ObjectKindSlot27,
        ObjectKindSlot28
    }
}
