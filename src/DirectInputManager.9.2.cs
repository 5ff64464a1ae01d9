/*
 * Nested helpers the DirectInputManager uses to track joysticks. ControllerMappingStore keeps
 * JoystickRecords that match a live JoystickDevice in one of two ways: by Rewired id, or by equal
 * axis, button and hat counts plus either the instance GUID or the type GUID. RemoveRecords prunes
 * records that clash with a kept one. DeviceEnumerator pairs a joystick with its hardware info,
 * and DeviceChangeDetector polls a native count, reporting a change whenever it differs from the
 * last value seen.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal partial class DirectInputManager : Rewired.PlatformInputManager, IJoystickInputManager
{
    private partial class ControllerMappingStore
    {
        /// <summary>
        /// Removes every record except the one at ignoreIndex that shares the Rewired id or the
        /// instance GUID, so only the kept record holds that identity. For example, with [A(id 3),
        /// B(id 3), C(guid g)], ignoreIndex 0, deviceId 3 and instanceGuid g, both B and C are
        /// removed.
        /// </summary>
        private void RemoveRecords(int deviceId, Guid instanceGuid, int ignoreIndex)
        {
            // Walking backward means RemoveAt only shifts entries already visited, so ignoreIndex
            // still points at the same record. An ignoreIndex of -1 never equals i, so nothing is
            // spared.
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                if (i == ignoreIndex) continue;
                if (Entries[i].RewiredId == deviceId) { Entries.RemoveAt(i); continue; }           // this device has been claimed by another identity
                if (Entries[i].InstanceGuid == instanceGuid) { Entries.RemoveAt(i); continue; }
            }
        }

        public override string ToString()
        {
            // An empty store yields just the header line with a count of 0.
            string s = "";
            s += "Joystick records: " + Entries.Count + "\n";
            for (int i = 0; i < Entries.Count; i++)
            {
                s += "Record " + i + ":\n" + Entries[i] + "\n\n";
            }
            return s;
        }

        /// <summary>
        /// Saved identity of one joystick: its ids plus the hardware shape used to recognise it
        /// again.
        /// </summary>
        public class JoystickRecord
        {
            public int RewiredId;
            public Guid InstanceGuid;
            public Guid TypeIdentifierGuid;
            public int LastInputManagerId;
            public int HardwareAxisCount;
            public int HardwareButtonCount;
            public int HardwareHatCount;

            public bool IsMatch(JoystickDevice d, MatchMode matchType)
            {
                // A matching Rewired id wins at once. Otherwise all three counts must agree before
                // any GUID is compared.
                if (d.rewiredId == RewiredId) return true;                                                              // found so don't scan hardware
                if (HardwareAxisCount != d.hardwareAxisCount) return false;                                             // no match if hardwareAxisCount is different
                if (HardwareButtonCount != d.ButtonCount) return false;                                                 // no match if hardwareButtonCount is different
                if (HardwareHatCount != d.HatCount) return false;                                                       // no match if hardwareHatCount is different

                if (matchType == MatchMode.ByInstanceGuid)
                {
                    return InstanceGuid == d.instanceGuid;                                                              // same implemenation type and matching instanceGuid means same device
                }
                else if (matchType == MatchMode.ByTypeIdentifierGuid)
                {
                    return TypeIdentifierGuid == d.stableGuid;                                                          // same old-style GUID = same device
                }
                else
                {
                    // Any MatchMode value other than the two defined ones, for example one cast
                    // from an int, throws here.
                    throw new NotImplementedException();
                }
            }

            public override string ToString()
            {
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

        /// <summary>
        /// IsMatch switches on these explicit values, so a new mode needs its own branch there.
        /// </summary>
        public enum MatchMode : int
        {
            ByInstanceGuid = 0,
            ByTypeIdentifierGuid = 1
        }
    }

    private class DeviceEnumerator
    {
        public JoystickDevice Joystick;
        public HardwareJoystickInfo DeviceInstance;

        public bool IsValid
        {
            // Only complete pairs count; either part being null makes the entry invalid.
            get { return Joystick != null && DeviceInstance != null; }
        }

        public DeviceEnumerator(JoystickDevice joystick, HardwareJoystickInfo deviceInstance)
        {
            this.Joystick = joystick;
            this.DeviceInstance = deviceInstance;
        }

        public static List<HardwareJoystickInfo> GetValidDeviceInstanceList(List<DeviceEnumerator> managerList)
        {
            // A null input gives an empty list rather than null, and every call returns a new
            // list.
            if (managerList == null) return new List<HardwareJoystickInfo>();
            List<HardwareJoystickInfo> outList = new List<HardwareJoystickInfo>();
            for (int i = 0; i < managerList.Count; i++)
            {
                if (managerList[i].IsValid) outList.Add(managerList[i].DeviceInstance);
            }
            return outList;
        }
    }

    private class DeviceChangeDetector
    {
        /// <summary>
        /// Passed by ref to the native count query on every poll; cbSize is set to the marshalled
        /// size of the struct.
        /// </summary>
        private NativeInterop.NativeDeviceInfo infoStruct = new NativeInterop.NativeDeviceInfo()
        {
            cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeInterop.NativeDeviceInfo)), 
            MagicNumber = true,
            IsRead = true,
            IsWin8Plus = false,
            IsNotAlt = true,
            Reserved = System.IntPtr.Zero
        };

        private NativeInterop.NativeDeviceInfoFactory sizeInfo;
        private Rewired.Utils.Classes.Data.NativeBuffer nativeBuffer;

        /// <summary>
        /// Starts at 0, so the first HasChanged reports a change whenever the query returns a
        /// non-zero count.
        /// </summary>
        private int lastValue;

        public DeviceChangeDetector()
        {
            sizeInfo = NativeInterop.NativeDeviceInfoFactory.GetAllDevicesStruct();
            // The buffer is sized from the factory struct's cbSize, and that same size is written
            // into it with argument 0.
            nativeBuffer = new Rewired.Utils.Classes.Data.NativeBuffer((int)this.sizeInfo.cbSize);
            nativeBuffer.Write(this.sizeInfo.cbSize, 0);
        }

        public bool HasChanged()
        {
            // For example, with lastValue 2 and a query of 3, it stores 3 and returns true; a
            // following query of 3 returns false.
            int newCount = QueryValue();
            if (newCount == lastValue) return false;
            lastValue = newCount;
            return true;
        }

        public void SetLastValue(int count)
        {
            // Lets the caller resync after enumerating devices itself, so that count is not
            // reported as a change.
            lastValue = count;
        }

        private int QueryValue()
        {
            try
            {
                int var = ConfigLookup.GetScCount(ref infoStruct, this.nativeBuffer);
                return var;
            }
            catch
            {
                // Any exception reads as a count of 0, which HasChanged reports as a change if the
                // last value was non-zero.
                return 0;
            }
        }
    }

    private enum HardwareCode : int
    {
        Reserved17 = 17,
        Reserved18 = 18,
        Reserved19 = 19,
        Reserved20 = 20,
        Reserved21 = 21,
        Reserved22 = 22,
        Reserved23 = 23,
        Reserved24 = 24,
        Reserved25 = 25,
        Reserved26 = 26,
        Reserved27 = 27,
        Reserved28 = 28
    }
}
