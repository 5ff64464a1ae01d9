/*
 * Nested helpers for the joystick input manager. DeviceRegistry keeps device records and finds
 * them by Rewired id, hardware counts and GUID. JoystickEntry pairs a device identity with its
 * descriptor, and JoystickWrapper holds an SdxJoystick. JoystickCounter polls a native device
 * count and reports when it changes between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Data;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Attributes;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IInputPlatform {

    private partial class DeviceRegistry {

        /// <summary>
        /// An iterator, so nothing runs until the caller enumerates; matching entries come back in
        /// list order.
        /// </summary>
        public IEnumerable<DeviceEntry> EnumerateMatches(DeviceIdentity joystick, MatchMode matchMode) {
            int count = entries.Count;
            for (int i = 0; i < count; i++) {
                if (!entries[i].Matches(joystick, matchMode)) continue;
                yield return entries[i];
            }
        }

        /// <summary>
        /// Walks backwards so that RemoveAt never shifts an index still to be visited, and so the
        /// entry at lastIndex keeps its position until it is reached. Every other record that
        /// shares either the Rewired id or the instance GUID is dropped. Example: ids [3, 5, 3],
        /// rewiredId 3, lastIndex 2 removes index 0 and keeps 5 and the last 3.
        /// </summary>
        private void RemoveRecords(int rewiredId, Guid instanceGuid, int lastIndex) {
            for (int i = entries.Count - 1; i >= 0; i--) {
                if (i == lastIndex) continue;
                if (entries[i].RewiredId == rewiredId) {
                    entries.RemoveAt(i);
                    continue;
                }
                if (entries[i].InstanceGuid == instanceGuid) {
                    entries.RemoveAt(i);
                    continue;
                }
            }
        }

        /// <summary>
        /// Produces a debug dump: a count header, then each record's fields, with records separated
        /// by a blank line.
        /// </summary>
        public override string ToString() {
            string s = "";
            s += "Joystick records: " + entries.Count + "\n";
            for (int i = 0; i < entries.Count; i++) {
                s += "Record " + i + ":\n";
                s += entries[i].ToString() + "\n\n";
            }
            return s;
        }

        public enum MatchMode {
            ByInstanceGuid = 0,
            ByTypeIdentifierGuid = 1
        }

        public class DeviceEntry {
            public int RewiredId;
            public Guid InstanceGuid;
            public Guid TypeIdentifierGuid;
            public int LastInputManagerId;
            public int HardwareAxisCount;
            public int HardwareButtonCount;
            public int HardwareHatCount;

            /// <summary>
            /// An equal Rewired id matches at once, whatever the counts or GUIDs. Otherwise the
            /// axis, button and hat counts must all be equal before the GUID chosen by matchMode is
            /// compared. Button count is checked against ButtonCount2, and the type GUID against
            /// IdentityHash. Any other mode value throws.
            /// </summary>
            public bool Matches(DeviceIdentity a, MatchMode matchMode) {
                if (a.rewiredId == RewiredId) return true;
                if (HardwareAxisCount != a.HardwareAxisCount) return false;
                if (HardwareButtonCount != a.ButtonCount2) return false;
                if (HardwareHatCount != a.HatCount) return false;
                switch (matchMode) {
                    case MatchMode.ByInstanceGuid:
                        return InstanceGuid == a.instanceGuid;
                    case MatchMode.ByTypeIdentifierGuid:
                        return TypeIdentifierGuid == a.IdentityHash;
                    default:
                        throw new ArgumentOutOfRangeException("matchMode");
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
    }

    private class JoystickEntry {
        public DeviceIdentity Joystick;
        public DeviceDescriptor2 DeviceInstance;

        /// <summary>
        /// Valid only when both the identity and the descriptor are set.
        /// </summary>
        public bool IsValid { get { return Joystick != null && DeviceInstance != null; } }

        public JoystickEntry(DeviceIdentity joystick, DeviceDescriptor2 deviceInstance) {
            this.Joystick = joystick;
            this.DeviceInstance = deviceInstance;
        }

        /// <summary>
        /// Builds a new list of the descriptors from valid entries, in input order. A null input
        /// list gives an empty list rather than null.
        /// </summary>
        public static List<DeviceDescriptor2> GetDeviceInstances(List<JoystickEntry> joystickDatas) {
            if (joystickDatas == null) return new List<DeviceDescriptor2>();
            var result = new List<DeviceDescriptor2>();
            for (int i = 0; i < joystickDatas.Count; i++) {
                if (!joystickDatas[i].IsValid) continue;
                result.Add(joystickDatas[i].DeviceInstance);
            }
            return result;
        }
    }

    /// <summary>
    /// Holds a reference to the SdxJoystick it was built with.
    /// </summary>
    private class JoystickWrapper {
        public SdxJoystick JoystickSource;

        public JoystickWrapper(SdxJoystick sdxJoystick) {
            JoystickSource = sdxJoystick;
        }
    }

    /// <summary>
    /// Tracks the value returned by DeviceFactory.GetDeviceCount so callers can tell when it
    /// differs from the last value seen.
    /// </summary>
    private class JoystickCounter {
        private NativeInterop.NativeDeviceDescriptor nativeDescriptor;
        private NativeInterop.NativeDeviceSizeInfo descriptorSizeInfo;
        private NativeBuffer buffer;
        private int lastValue;

        /// <summary>
        /// Size is set to the marshalled size of the descriptor struct. The buffer is sized from
        /// the size info, and that size is written at offset 0 of the buffer.
        /// </summary>
        public JoystickCounter() {
            nativeDescriptor = new NativeInterop.NativeDeviceDescriptor() {
                Size = (uint)Marshal.SizeOf(typeof(NativeInterop.NativeDeviceDescriptor)),
                Flag1 = true,
                Flag2 = true,
                Flag3 = false,
                Flag4 = true,
                Handle = IntPtr.Zero
            };
            descriptorSizeInfo = NativeInterop.NativeDeviceSizeInfo.Create();
            buffer = new NativeBuffer((int)descriptorSizeInfo.Size);
            buffer.Write(descriptorSizeInfo.Size, 0);
        }

        /// <summary>
        /// Reads a fresh value and stores it when it differs. lastValue starts at 0, so a first
        /// read of 2 returns true and a second read of 2 returns false.
        /// </summary>
        public bool HasChanged() {
            int value = ReadValue();
            if (value == lastValue) return false;
            lastValue = value;
            return true;
        }

        /// <summary>
        /// Sets the baseline, so the next HasChanged compares against this value instead of the
        /// last read.
        /// </summary>
        public void SetLastValue(int value) {
            lastValue = value;
        }

        /// <summary>
        /// Any exception is turned into 0, so a failed read looks like a count of zero and makes
        /// HasChanged return true if the previous value was nonzero.
        /// </summary>
        private int ReadValue() {
            try {
                int value = DeviceFactory.GetDeviceCount(ref nativeDescriptor, buffer);
                return value;
            } catch {
                return 0;
            }
        }
    }

    /// <summary>
    /// Members carry explicit values 17 through 28, so an integer in that range casts to a named
    /// member.
    /// </summary>
    private enum DeviceType {
        Status17 = 17,
        Status18 = 18,
        Status19 = 19,
        Status20 = 20,
        Status21 = 21,
        Status22 = 22,
        Status23 = 23,
        Status24 = 24,
        Status25 = 25,
        Status26 = 26,
        Status27 = 27,
        Status28 = 28
    }
}
