/*
 * Nested helpers for the platform input manager. A descriptor prints its identity and hardware
 * counts as text, and a lazy enumerator yields the collection's records that match a filter and
 * match mode. A pair links a device filter to an input handle, and only pairs with both sides set
 * have their handles collected. A small holder wraps an input source, and a tracker polls a native
 * device count and reports when it differs from the last value it saw.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils.Classes.Data;

internal partial class DevicePlatformInput : PlatformInputManager, IBindable {
    #region Private Classes and Structs

    private partial class DeviceInfoCollection {
        #region Enums

        /// <summary>
        /// Passed, together with a DeviceFilter, to each record's Matches call in
        /// FilteredEnumerator.
        /// </summary>
        public enum MatchMode {
            Exact = 0,
            Approximate = 1
        }

        #endregion

        #region Private Classes and Structs

        public partial class DeviceDescriptor {
            #region Public Methods

            public override string ToString() {
                return "" + "rewiredId = " + PlayerId + "\n" +
                       "instanceGuid = " + InstanceGuid + "\n" +
                       "typeIdentifierGuid = " + TypeIdentifierGuid + "\n" +
                       "lastInputManagerId = " + InputManagerId + "\n" +
                       "hardwareAxisCount = " + HardwareAxisCount + "\n" +
                       "hardwareButtonCount = " + HardwareButtonCount + "\n" +
                       "hardwareHatCount = " + HardwareHatCount + "\n";
            }

            #endregion
        }

        /// <summary>
        /// Serves as both the sequence and its own enumerator. A caller sets Source, Filter and
        /// MatchMode and then enumerates. GetEnumerator copies Filter and MatchMode into private
        /// fields, so changing the public fields afterwards does not affect an enumeration already
        /// under way.
        /// </summary>
        private sealed class FilteredEnumerator
            : IEnumerable<DeviceDescriptor>, IEnumerable, IEnumerator<DeviceDescriptor>, IEnumerator, IDisposable {
            #region Fields

            /// <summary>
            /// State codes: 0 is ready to start, 1 is paused after yielding a match, -1 is running
            /// or finished, and -2 is not yet started as a sequence or disposed.
            /// </summary>
            private int state;

            private DeviceDescriptor current;

            /// <summary>
            /// Lets GetEnumerator reuse this instance only on the thread that created it.
            /// </summary>
            private int initialThreadId;
            public DeviceInfoCollection Source;
            private DeviceFilter activeFilter;

            public DeviceFilter Filter;

            private MatchMode activeMatchMode;

            public MatchMode MatchMode;

            /// <summary>
            /// Taken from records.Count once, at the start, so records appended during enumeration
            /// are not visited.
            /// </summary>
            private int count;

            private int index;

            #endregion

            #region Constructors

            [DebuggerHidden]
            public FilteredEnumerator(int w) {
                // Constructed with -2, the object is a reusable sequence; constructed with 0, it
                // is an enumerator ready for MoveNext.
                state = w;
                initialThreadId = Environment.CurrentManagedThreadId;
            }

            #endregion

            #region Public Methods and Operators

            [DebuggerHidden]
            void IDisposable.Dispose() {
                // Setting -2 makes MoveNext return false, and lets a later GetEnumerator call on
                // the same thread reuse this object.
                state = -2;
            }

            /// <summary>
            /// Example with three records where only index 1 matches. The first call starts at
            /// state 0, skips index 0, yields index 1 and sets state 1. The second call resumes at
            /// index 2 and finds no match. It returns false with state left at -1, so any further
            /// call also returns false.
            /// </summary>
            bool IEnumerator.MoveNext() {
                var num = state;
                var x = Source;
                switch (num) {
                    case 0:
                        state = -1;
                        count = x.records.Count;
                        index = 0;
                        break;
                    case 1:
                        state = -1;
                        // Moves past the record yielded last time before the scan continues.
                        index++;
                        break;
                    default:
                        return false;
                }

                while (index < count) {
                    if (x.records[index].Matches(activeFilter, activeMatchMode)) {
                        current = x.records[index];
                        state = 1;
                        return true;
                    }
                    index++;
                }

                return false;
            }

            DeviceDescriptor IEnumerator<DeviceDescriptor>.Current {
                [DebuggerHidden]
                get { return current; }
            }

            [DebuggerHidden]
            void IEnumerator.Reset() {
                // To enumerate again, call GetEnumerator for a fresh enumerator.
                throw new NotSupportedException();
            }

            object IEnumerator.Current {
                [DebuggerHidden]
                get { return current; }
            }

            [DebuggerHidden]
            IEnumerator<DeviceDescriptor> IEnumerable<DeviceDescriptor>.GetEnumerator() {
                FilteredEnumerator w;
                // Hands out this same object only once, on the creating thread, while it is still
                // unstarted or disposed.
                if (state == -2 && initialThreadId == Environment.CurrentManagedThreadId) {
                    state = 0;
                    w = this;
                } else {
                    // In every other case, a new instance starts at state 0 and shares the same
                    // Source.
                    w = new FilteredEnumerator(0);
                    w.Source = Source;
                }

                w.activeFilter = Filter;
                w.activeMatchMode = MatchMode;
                return w;
            }

            [DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator() {
                return (this as IEnumerable<DeviceDescriptor>).GetEnumerator();
            }

            #endregion
        }

        #endregion
    }

    private class ControllerMapPair {
        public DeviceFilter Left;

        public InputHandle Right;
        public bool IsComplete { get {return Left != null && Right != null; } }

        #region Constructors

        public ControllerMapPair(DeviceFilter w, InputHandle x) {
            Left = w;
            Right = x;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// A null list gives an empty list. Pairs missing either side are skipped and order is
        /// kept, so [(f,h1),(null,h2),(g,h3)] gives [h1,h3].
        /// </summary>
        public static List<InputHandle> SelectRightValues(List<ControllerMapPair> w) {
            if (w == null) {
                return new List<InputHandle>();
            }

            var x = new List<InputHandle>();
            for (var y = 0; y < w.Count; y++) {
                if (w[y].IsComplete) {
                    x.Add(w[y].Right);
                }
            }
            return x;
        }

        #endregion
    }

    private class SourceHolder {
        #region Constructors

        public SourceHolder(InputSource w) {
            Manager = w;
        }

        #endregion
        public InputSource Manager;
    }

    private class NativeStateTracker {
        #region Fields

        private oIukKdqflsDIUfsIqYzCVFbMnXiR.NativeDeviceStruct nativeSettings;
        private oIukKdqflsDIUfsIqYzCVFbMnXiR.NativeStructInfo nativeInfo;
        private NativeBuffer buffer;
        private int lastValue;

        #endregion

        #region Constructors

        public NativeStateTracker() {
            // Sets size to the marshaled size of the struct. Asks for authenticated, remembered
            // and connected devices, leaves out unknown ones, and passes no handle.
            nativeSettings = new oIukKdqflsDIUfsIqYzCVFbMnXiR.NativeDeviceStruct {
                size =
                    (uint)Marshal.SizeOf(typeof (oIukKdqflsDIUfsIqYzCVFbMnXiR.NativeDeviceStruct)),
                returnAuthenticated = true,
                returnRemembered = true,
                returnUnknown = false,
                returnConnected = true,
                handle = IntPtr.Zero
            };

            nativeInfo = oIukKdqflsDIUfsIqYzCVFbMnXiR.NativeStructInfo.CreateDefaultHeader();
            // The buffer is sized to the header, and the header size is written at offset 0 before
            // any read.
            buffer = new NativeBuffer((int)nativeInfo.Size);
            buffer.Write(nativeInfo.Size, 0);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Every call reads the count and stores it when it differs. With lastValue 2 and a read of
        /// 3, it returns true and stores 3; the next read of 3 returns false. lastValue starts at
        /// 0, so the first nonzero read reports a change.
        /// </summary>
        public bool HasChanged() {
            var w = ReadNativeValue();
            if (w == lastValue) {
                return false;
            }
            lastValue = w;
            return true;
        }
        /// <summary>
        /// Seeds the baseline that the next HasChanged call compares against.
        /// </summary>
        public void SetLastValue(int w) {
            lastValue = w;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Any exception is reported as 0, so a failed read looks like zero devices, and a drop
        /// from a nonzero count counts as a change.
        /// </summary>
        private int ReadNativeValue() {
            try {
                return NativeStateReader.GetDeviceCount(ref nativeSettings, buffer);
            } catch {
                return 0;
            }
        }

        #endregion
    }

    /// <summary>
    /// Values run from 17 to 28, not from 0, so code that casts these to int sees those numbers.
    /// </summary>
    private enum ControllerType {
        Device = 17,
        Mouse = 18,
        Keyboard = 19,
        Joystick = 20,
        Gamepad = 21,
        Driving = 22,
        Flight = 23,
        FirstPerson = 24,
        ControlDevice = 25,
        ScreenPointer = 26,
        Remote = 27,
        Supplemental = 28
    }

    #endregion
}
