/*
 * Nested helper types for a joystick input platform. A record list matches a joystick to saved
 * entries, first by id, then by equal hardware counts plus one of two GUID rules. GetRecords
 * filters mapEntries lazily, and RemoveRecords drops entries that share an id or instance GUID
 * with a given device. DeviceHandle pairs a joystick with its device info. CountReporter polls a
 * native value and keeps the last reading, so each HasStateChanged call compares against the one
 * before it.
 */
using System.Collections.Generic;
using System.Collections;
using System;
using System.Runtime.InteropServices;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IJoystickInputPlatform {
    enum ConnectionType
    {
        ExtendedCode17 = 17,
        ExtendedCode18 = 18,
        ExtendedCode19 = 19,
        ExtendedCode20 = 20,
        ExtendedCode21 = 21,
        ExtendedCode22 = 22,
        ExtendedCode23 = 23,
        ExtendedCode24 = 24,
        ExtendedCode25 = 25,
        ExtendedCode26 = 26,
        ExtendedCode27 = 27,
        ExtendedCode28 = 28,
    }
    private partial class ControllerAssigner
    {
        public class AssignmentCandidate
        {
            public int RewiredId; // rewiredId
            public Guid InstanceGuid; // instanceGuid
            public Guid TypeIdentifierGuid; // typeIdentifierGuid
            public int LastInputManagerId; // lastInputManagerId
            public int HardwareAxisCount; // hardwareAxisCount
            public int HardwareButtonCount; // hardwareButtonCount
            public int HardwareHatCount; // hardwareHatCount
            /// <summary>
            /// An equal rewiredId matches even if the hardware counts or GUIDs differ. Otherwise
            /// the axis, button and hat counts must all agree before the strategy chooses which
            /// GUID to compare. For example, a record with 6 axes never matches a joystick
            /// reporting 4 axes unless their ids are equal.
            /// </summary>
            public bool Matches(JoystickDevice joystick, AssignmentStrategy strategy)
            {
                if (joystick.rewiredId == RewiredId)
                    return true;
                if (HardwareAxisCount != joystick.hardwareAxisCount)
                    return false;
                if (HardwareButtonCount != joystick.ButtonCount)
                    return false;
                if (HardwareHatCount != joystick.HatCount)
                    return false;
                switch (strategy)
                {
                    case AssignmentStrategy.ByInstanceGuid:
                        return InstanceGuid == joystick.instanceGuid;
                    case AssignmentStrategy.ByTypeGuid:
                        return TypeIdentifierGuid == joystick.identityHash;
                }
                // Reached only when strategy holds a value outside the two enum members.
                throw new ArgumentOutOfRangeException("strategy");
            }
            public override string ToString()
            {
                string str = "";
                str += "rewiredId = " + RewiredId + "\n";
                str += "instanceGuid = " + InstanceGuid + "\n";
                str += "typeIdentifierGuid = " + TypeIdentifierGuid + "\n";
                str += "lastInputManagerId = " + LastInputManagerId + "\n";
                str += "hardwareAxisCount = " + HardwareAxisCount + "\n";
                str += "hardwareButtonCount = " + HardwareButtonCount + "\n";
                str += "hardwareHatCount = " + HardwareHatCount + "\n";

                return str;
            }
        }
        public enum AssignmentStrategy
        {
            ByInstanceGuid,
            ByTypeGuid,
        }

        /// <summary>
        /// This is a lazy iterator: matching runs as the caller enumerates. Count is read once up
        /// front, so mapEntries must not shrink while the sequence is being consumed.
        /// </summary>
        public IEnumerable<AssignmentCandidate> GetRecords(JoystickDevice joystick, AssignmentStrategy strategy)
        {
            int count = mapEntries.Count;
            for (int i = 0; i < count; i++)
            {
                if (mapEntries[i].Matches(joystick, strategy))
                    yield return mapEntries[i];
            }
        }
        private void RemoveRecords(int rewiredId, Guid instanceGuid, int skipIndex)
        {
            // Walks backwards so that each RemoveAt shifts only entries already visited.
            int i = mapEntries.Count - 1;
            while (i >= 0)
            {
                // Removals happen only at positions above skipIndex before it is reached, so the
                // index stays valid. Passing -1 skips nothing.
                if (i == skipIndex) { i--; continue; } // ignore these records
                // Either key alone is enough to drop a record: a shared rewiredId or a shared
                // instance GUID.
                if (mapEntries[i].RewiredId == rewiredId)
                    mapEntries.RemoveAt(i);
                else if (mapEntries[i].InstanceGuid == instanceGuid)
                    mapEntries.RemoveAt(i);
                i--;
            }
        }
        public override string ToString()
        {
            string str = "";
            str += "Joystick records: " + mapEntries.Count + "\n";
            for (int i = 0; i < mapEntries.Count; i++)
            {
                str += "Record " + i + ":\n";
                str += mapEntries[i].ToString() + "\n\n";
            }
            return str;
        }
    }
    /// <summary>
    /// Either field may be null. Such a handle counts as disconnected and is left out of
    /// GetDeviceInstances.
    /// </summary>
    private class DeviceHandle
    {
        public JoystickDevice Joystick; // joystick
        public DirectInputDeviceInfo DeviceInstance; // deviceInstance
        public bool IsConnected
        {
            get { return Joystick != null && DeviceInstance != null; }
        }
        public DeviceHandle(JoystickDevice joystick, DirectInputDeviceInfo deviceInstance)
        {
            this.Joystick = joystick;
            this.DeviceInstance = deviceInstance;
        }
        /// <summary>
        /// A null list gives an empty list rather than null, so callers can iterate the result
        /// without checking.
        /// </summary>
        public static List<DirectInputDeviceInfo> GetDeviceInstances(List<DeviceHandle> handles)
        {
            if (handles == null) return new List<DirectInputDeviceInfo>();
            var ret = new List<DirectInputDeviceInfo>();
            for (int i = 0; i < handles.Count; i++)
            {
                if (handles[i].IsConnected)
                    ret.Add(handles[i].DeviceInstance);
            }
            return ret;
        }
    }
    private class JoystickWrapper
    {
        public ControllerSource Joystick;
        public JoystickWrapper(ControllerSource sdxJoystick) { this.Joystick = sdxJoystick; }
    }
    /// <summary>
    /// Detects changes in a value read from the native joystick API by comparing each reading with
    /// the previous one.
    /// </summary>
    private class CountReporter
    {
        private NativeInterop.NativeStateHeader nativeState;
        private NativeInterop.NativeStateInfo stateInfo;
        private Rewired.Utils.Classes.Data.NativeBuffer stateBuffer;
        private int lastState;

        public CountReporter()
        {
            // The header is built once and passed by reference on every read.
            this.nativeState = new NativeInterop.NativeStateHeader()
            {
                Size = (uint)Marshal.SizeOf(typeof(NativeInterop.NativeStateHeader)),
                IsInputReport = true,
                Blocking = true,
                SetSignalOnRead = false,
                MonitorMode = true,
                EventHandle = IntPtr.Zero
            };

            this.stateInfo = NativeInterop.NativeStateInfo.Create();
            this.stateBuffer = new Rewired.Utils.Classes.Data.NativeBuffer((int)stateInfo.Size);
            this.stateBuffer.Write(stateInfo.Size, 0);
        }
        /// <summary>
        /// Reports true only on the first reading that differs and stores it. With lastState
        /// starting at 0, readings 5, 5, 0 give true, false, true.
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
        /// Lets the caller seed the baseline, so the next matching reading is not reported as a
        /// change.
        /// </summary>
        public void SetLastState(int value)
        {
            lastState = value;
        }
        private int ReadState()
        {
            try
            {
                Int32 result = NativeJoystickApi.GetState(ref nativeState, stateBuffer);
                return result;
            }
            catch
            {
                // Any exception reads as 0, the same as the initial baseline. So a failure after a
                // nonzero reading reports one change, then none while the failures continue.
                return 0;
            }
        }
    }

}
