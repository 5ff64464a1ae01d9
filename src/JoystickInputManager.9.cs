/*
 * Nested helper types for the joystick input manager. ControllerIdAllocator keeps a list of known
 * controller records and finds the ones that fit a live joystick; FindMatches does this lazily
 * through a hand-written enumerator that walks Owner.Records by index. DeviceInfo pairs a joystick
 * with its device instance, and JoystickHolder wraps a DirectInputDevice. IdRecycler polls a count
 * through a native call and reports when it differs from the last value it saw. The match
 * enumerator reads the record count once, on its first MoveNext, and then indexes Records
 * directly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Rewired;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IJoystickInputSource {
    private partial class ControllerIdAllocator
    {
        /// <summary>
        /// Nothing is scanned here; the returned object does the work only when enumerated. State
        /// -2 marks it as created but not yet handed out by GetEnumerator.
        /// </summary>
        public IEnumerable<ControllerIdAllocator.ControllerMatch>
        FindMatches(
            JoystickInputManager.JoystickController joystick,
            JoystickInputManager.ControllerIdAllocator.IdScope
            scope)
        {
            ControllerIdAllocator.RecordMatchEnumerator
            enumerator =
                new ControllerIdAllocator.RecordMatchEnumerator(
                    -2);
            // Owner gives the enumerator access to Records, and the Source fields are copied into
            // the Filter fields by GetEnumerator, so each enumeration gets its own filter values.
            enumerator.Owner = this;
            enumerator.SourceJoystick = joystick;
            enumerator.SourceKind = scope;
            return
            enumerator;
        }

        /// <summary>
        /// Drops every record that shares either the rewiredId or the instanceGuid, except the one
        /// at skipIndex; a negative skipIndex skips nothing. The loop runs backward so RemoveAt
        /// never shifts an index not yet visited, which also keeps skipIndex valid. Example: [A id
        /// 3, B id 3, C id 5], rewiredId 3, skipIndex 0: C is kept, B is removed, A is skipped,
        /// leaving [A, C].
        /// </summary>
        private void
        RemoveRecords(
            int rewiredId,
            Guid instanceGuid,
            int skipIndex)
        {
            for (int i = Records.Count - 1; i >= 0; i--) {
                if (i == skipIndex) continue;
                if (Records[i].RewiredId == rewiredId
                    || Records[i].InstanceGuid
                    == instanceGuid)
                    Records.RemoveAt(i);
            }
        }

        /// <summary>
        /// Snapshot of a controller seen before, compared against live joysticks by Matches.
        /// </summary>
        public class ControllerMatch
        {
            public int RewiredId;
            public Guid InstanceGuid;
            public Guid TypeIdentifierGuid;
            public int
            LastInputManagerId;
            public int HardwareAxisCount;
            public int HardwareButtonCount;
            public int HardwareHatCount;

            public bool
            Matches(
                JoystickInputManager.JoystickController
                joystick,
                JoystickInputManager.ControllerIdAllocator.IdScope
                scope)
            {
                // An equal rewiredId matches outright, before any hardware count or guid is
                // checked.
                if (joystick.rewiredId == RewiredId)
                    return true;
                // Axis, button and hat counts must all be equal; only then does the scope choose
                // which guid is compared. The button count is compared against ButtonCount2.
                if (HardwareAxisCount
                    != joystick.HardwareAxisCount)
                    return false;
                if (HardwareButtonCount
                    != joystick.ButtonCount2)
                    return false;
                if (HardwareHatCount
                    != joystick.HardwareHatCount)
                    return false;
                switch (scope)
                {
                    case ControllerIdAllocator.IdScope
                        .InstanceGuid:
                    return
                    InstanceGuid == joystick.instanceGuid;
                    case ControllerIdAllocator.IdScope
                        .TypeIdentifier:
                    return
                    TypeIdentifierGuid
                    == joystick.hashedGuid;
                }
                // Reached only for a scope value outside the two enum members, such as (IdScope)2.
                throw new ArgumentOutOfRangeException("scope");
            } // Matches

            /// <summary>
            /// Writes one "name = value" line per field, for diagnostic output.
            /// </summary>
            public override string ToString()
            {
                string text = "";
                text += "rewiredId = " + RewiredId + "\n";
                text += "instanceGuid = " + InstanceGuid + "\n";
                text += "typeIdentifierGuid = " + TypeIdentifierGuid + "\n";
                text += "lastInputManagerId = " + LastInputManagerId + "\n";
                text += "hardwareAxisCount = " + HardwareAxisCount + "\n";
                text += "hardwareButtonCount = " + HardwareButtonCount + "\n";
                text += "hardwareHatCount = " + HardwareHatCount + "\n";
                return
                text;
            } // ToString
        } // class ControllerMatch

        /// <summary>
        /// Chooses which guid Matches compares: the per-device instance guid or the hashed type
        /// guid.
        /// </summary>
        public enum IdScope : int
        {
            InstanceGuid = 0,
            TypeIdentifier = 1,
        } // enum

        /// <summary>
        /// Dumps the record count, then each record under its index, using
        /// ControllerMatch.ToString.
        /// </summary>
        public override string ToString()
        {
            string text = "";
            text += "Joystick records: " + Records.Count + "\n";
            for (int i = 0; i < Records.Count; i++) {
                text += "Record " + i + ":\n" + Records[i].ToString()
                + "\n\n";
            }
            return
            text;
        }

        /// <summary>
        /// Acts as both the enumerable and its enumerator. State is -2 before GetEnumerator, 0 when
        /// ready to start, 1 when positioned on a match, and -1 while scanning or after the end.
        /// </summary>
        private sealed class RecordMatchEnumerator
        : IEnumerable<ControllerIdAllocator.ControllerMatch>,
        IEnumerator<ControllerIdAllocator.ControllerMatch>
        {
            private ControllerIdAllocator.ControllerMatch
            CurrentRecord;
            private int State;
            private int OwnerThreadId;
            public ControllerIdAllocator Owner;
            public JoystickInputManager.JoystickController
            FilterJoystick;

            public JoystickInputManager.JoystickController
            SourceJoystick;

            public
            JoystickInputManager.ControllerIdAllocator.IdScope
            FilterKind;

            public
            JoystickInputManager.ControllerIdAllocator.IdScope
            SourceKind;
            public int RecordCount;
            public int RecordIndex;

            [System.Diagnostics.DebuggerHiddenAttribute]
            IEnumerator<ControllerIdAllocator.ControllerMatch> IEnumerable<
            ControllerIdAllocator.ControllerMatch>.GetEnumerator()
            {
                // The object reuses itself only for the first GetEnumerator call on the thread
                // that created it. Any other call gets a fresh instance in state 0, so two loops
                // over one FindMatches result do not share a position.
                if (Thread.CurrentThread.ManagedThreadId == OwnerThreadId
                    && State == -2)
                {
                    State = 0;
                    RecordMatchEnumerator enumerator = this;
                    enumerator.FilterJoystick
                    = SourceJoystick;
                    enumerator.FilterKind
                    = SourceKind;
                    return enumerator;
                }
                else
                {
                    RecordMatchEnumerator enumerator =
                    new RecordMatchEnumerator(0);
                    enumerator.Owner
                    = Owner;
                    enumerator.FilterJoystick
                    = SourceJoystick;
                    enumerator.FilterKind
                    = SourceKind;
                    return enumerator;
                }
            }

            [System.Diagnostics.DebuggerHiddenAttribute]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<ControllerIdAllocator.ControllerMatch>)
                this).GetEnumerator();
            }

            bool IEnumerator.MoveNext()
            {
                switch (State)
                {
                    // First step: captures the record count, then scans from index 0 for the first
                    // match.
                    case 0:
                    {
                        // State stays -1 unless a match is found, so once a scan ends, later
                        // MoveNext calls fall through to the final return false.
                        State = -1;
                        RecordCount = Owner.Records.Count;
                        RecordIndex = 0;
                        while (RecordIndex < RecordCount) {
                            if (Owner.Records[RecordIndex].Matches(
                                FilterJoystick,FilterKind)
                            ) {         
                                CurrentRecord = Owner.Records[RecordIndex];
                                State = 1;
                                return true;
                            }
                            RecordIndex++;
                        }   // while
                        return false;
                    }
                    // Resumes after the current match by stepping RecordIndex past it, then
                    // continues the same scan.
                    case 1:
                    {
                        State = -1;
                        RecordIndex++;
                        while (RecordIndex < RecordCount) {
                            if (Owner.Records[RecordIndex].Matches(
                                FilterJoystick,FilterKind)
                            ) {   
                                CurrentRecord = Owner.Records[RecordIndex];
                                State = 1;
                                return true;
                            }
                            RecordIndex++;
                        }   // while
                        return false;
                    }
                }   // switch
                return false;
            }

            ControllerIdAllocator.ControllerMatch IEnumerator<
            ControllerIdAllocator.ControllerMatch>.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute]
                get
                {
                    return
                    CurrentRecord;
                }
            }

            [System.Diagnostics.DebuggerHiddenAttribute]
            void IEnumerator.Reset()
            {
                // Restarting goes through GetEnumerator instead, which hands out a fresh instance.
                throw new System.NotSupportedException();
            }

            /// <summary>
            /// Holds no resources, so there is nothing to release.
            /// </summary>
            void IDisposable.Dispose()
            {
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHiddenAttribute]
                get
                {
                    return
                    CurrentRecord;
                }
            }

            /// <summary>
            /// Records the creating thread's id, which GetEnumerator checks before it reuses this
            /// instance.
            /// </summary>
            [System.Diagnostics.DebuggerHiddenAttribute]
            public RecordMatchEnumerator(int state)
            {
                State = state;
                OwnerThreadId = Thread.CurrentThread.ManagedThreadId;
            }
        } // class RecordMatchEnumerator
    } // class ControllerIdAllocator

    /// <summary>
    /// Pairs a joystick with its device instance; either side may be null until both are known.
    /// </summary>
    private class DeviceInfo
    {
        public JoystickInputManager.JoystickController Joystick;
        public DeviceInstanceInfo DeviceInstance;

        public bool IsComplete
        {
            get
            {
                return
                Joystick != null
                && DeviceInstance != null;
            }
        }

        public DeviceInfo(
            JoystickInputManager.JoystickController joystick,
            DeviceInstanceInfo deviceInstance)
        {
            Joystick = joystick;
            DeviceInstance = deviceInstance;
        }
        /// <summary>
        /// A null list gives an empty list. Entries missing either side are skipped, and the rest
        /// keep their order.
        /// </summary>
        public static List<DeviceInstanceInfo>
        GetDeviceInstances(
            List<JoystickInputManager.DeviceInfo> devices)
        {
            if (devices == null)
                return new List<DeviceInstanceInfo>();
            List<DeviceInstanceInfo> result = new List<DeviceInstanceInfo>();
            for (int i = 0; i < devices.Count; i++) {
                if (devices[i].IsComplete)
                    result.Add(devices[i].DeviceInstance);
            }
            return
            result;
        }
    }

    /// <summary>
    /// Holds a DirectInputDevice reference in a reference-type wrapper.
    /// </summary>
    private class JoystickHolder
    {
        public DirectInputDevice Joystick;

        public JoystickHolder(DirectInputDevice sdxJoystick)
        {
            Joystick = sdxJoystick;
        }
    } // class JoystickHolder

    /// <summary>
    /// Detects changes in the value returned by ProfileLoader.GetDeviceCount, using a reusable
    /// header and native buffer.
    /// </summary>
    private class IdRecycler
    {
        private NativeInterop.NativeStateHeader
        Descriptor;

        private NativeInterop.NativeStateFactory
        BufferLayout;

        private Rewired.Utils.Classes.Data.NativeBuffer NativeBuffer;
        private int LastValue;

        public IdRecycler()
        {
            // The size field is taken from Marshal.SizeOf so the native side receives the struct's
            // actual size. The flags request authenticated, remembered and connected entries and
            // leave out unknown ones.
            Descriptor =
            new NativeInterop.NativeStateHeader(){size = (uint)Marshal.SizeOf(typeof(NativeInterop.NativeStateHeader)), returnAuthenticated = true, returnRemembered = true, returnUnknown = false, returnConnected = true, handle = IntPtr.Zero};
            BufferLayout =
            NativeInterop.NativeStateFactory.Create();
            // The buffer is sized from the factory layout, and that size is also written into the
            // buffer before any native call reads it.
            NativeBuffer =
            new Rewired.Utils.Classes.Data.NativeBuffer((int)BufferLayout.size);
            NativeBuffer
            .Write(BufferLayout.size, 0);
        }

        /// <summary>
        /// LastValue starts at 0. A read of 2 returns true and stores 2; a second read of 2 returns
        /// false; a later read of 1 returns true again.
        /// </summary>
        public bool HasChanged()
        {
            int value = ReadValue();
            if (value == LastValue)
                return false;
            LastValue = value;
            return true;
        } // HasChanged

        /// <summary>
        /// Lets a caller set the baseline so the next HasChanged does not report a count that is
        /// already known.
        /// </summary>
        public void SetLastValue(int value)
        {
            LastValue = value;
        }

        /// <summary>
        /// Any exception from the native call is turned into 0. A failure therefore looks like a
        /// count of zero, and HasChanged reports a change if the last value was nonzero.
        /// </summary>
        private int ReadValue()
        {
            try {
                int value =
                ProfileLoader
                .GetDeviceCount(ref Descriptor, NativeBuffer);
                return
                value;
            }
            catch {
                return
                0;
            }
            // try
        } // ReadValue
    } // class IdRecycler

    /// <summary>
    /// Twelve consecutive codes, 17 through 28, kept as an int-backed enum.
    /// </summary>
    private enum DeviceBusType : int
    {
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
    } // enum
} // class JoystickInputManager
