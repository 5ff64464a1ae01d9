/*
 * Keeps joystick bookkeeping for JoystickInputManager. A registry list of records links a Rewired
 * id to instance and type GUIDs and to hardware axis, button and hat counts, and a record is
 * looked up by exact id or by matching counts plus one GUID picked by the sort phase. Small
 * holders pair controller entries with device info or wrap a device handle. A tracker polls a
 * native overlapped result and reports when the integer it returns changes between calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils.Classes.Data;

internal partial class JoystickInputManager : PlatformInputManager, IDirectInputSource {

	private partial class ControllerMapRegistry {

		/// <summary>
		/// Returns the first record in list order that matches, so when several could match, the
		/// earliest wins; returns null if none does.
		/// </summary>
		public ControllerIdPair FindRecord(ControllerEntry a, ControllerSortPhase b) {
			for(int i = 0; i < Entries.Count; i++) {
				if(Entries[i].Matches(a, b)) return Entries[i];
			}
			return null; // not found
		}

		/// <summary>
		/// Walks backwards so RemoveAt never shifts an index not yet visited. Deletes every record
		/// whose id equals a or whose instance GUID equals b, except the one at index c, which is
		/// kept even if it matches.
		/// </summary>
		private void RemoveRecords(int a, Guid b, int c) {
			for(int i = Entries.Count - 1; i >= 0; i--) {
				if(i == c) continue;
				if(Entries[i].RewiredId == a || Entries[i].InstanceGuid == b) {
					Entries.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Builds a header with the record count, then each record numbered from 0 and followed by
		/// a blank line.
		/// </summary>
		public override string ToString() {
			string result = "Joystick records: " + Entries.Count + "\n";
			for(int i = 0; i < Entries.Count; i++) {
				result = result + "Record " + i + ":\n";
				result += Entries[i].ToString() + "\n\n";
			}
			return result;
		}

		public enum ControllerSortPhase {
			Standard = 0,
			ByTypeGuid = 1
		}

		public class ControllerIdPair {
			public int RewiredId;
			public Guid InstanceGuid;
			public Guid TypeIdentifierGuid;
			public int LastInputManagerId;
			public int HardwareAxisCount;
			public int HardwareButtonCount;
			public int HardwareHatCount;

			/// <summary>
			/// An equal id matches at once, whatever the counts. Otherwise axis, button and hat
			/// counts must all agree with the entry's baseAxisIndex, RawButtonCount and HatCount.
			/// Then Standard compares instance GUIDs and ByTypeGuid compares the type GUID with
			/// hashedGuid; any other phase value never matches.
			/// </summary>
			public bool Matches(ControllerEntry a, ControllerSortPhase b) {
				if(a.rewiredId == RewiredId) return true;
				if(HardwareAxisCount != a.baseAxisIndex) return false;
				if(HardwareButtonCount != a.RawButtonCount) return false;
				if(HardwareHatCount != a.HatCount) return false;
				if(b == ControllerSortPhase.Standard)
					return InstanceGuid == a.instanceGuid;
				if(b == ControllerSortPhase.ByTypeGuid)
					return TypeIdentifierGuid == a.hashedGuid;
				return false;
			}

			public override string ToString() {
				string text = "";
				string text2 = text + "rewiredId = " + RewiredId + "\n";
				text2 = text2 + "instanceGuid = " + InstanceGuid + "\n";
				text2 = text2 + "typeIdentifierGuid = " + TypeIdentifierGuid + "\n";
				text2 = text2 + "lastInputManagerId = " + LastInputManagerId + "\n";
				text2 = text2 + "hardwareAxisCount = " + HardwareAxisCount + "\n";
				text2 = text2 + "hardwareButtonCount = " + HardwareButtonCount + "\n";
				text = text2 + "hardwareHatCount = " + HardwareHatCount + "\n";
				return text;
			}
		}
	}

	private class ConnectedJoystick {
		public ControllerEntry Joystick;
		public DeviceInfo DeviceInstance;

		public bool IsValid {
			get {
				return Joystick != null && DeviceInstance != null;
			}
		}

		public ConnectedJoystick(ControllerEntry joystick, DeviceInfo deviceInstance) {
			Joystick = joystick;
			DeviceInstance = deviceInstance;
		}

		/// <summary>
		/// A null list gives an empty list, and entries lacking either the joystick or the device
		/// instance are skipped.
		/// </summary>
		public static List<DeviceInfo> GetDeviceInstances(List<ConnectedJoystick> joysticks) {
			if(joysticks == null) return new List<DeviceInfo>();
			List<DeviceInfo> result = new List<DeviceInfo>();
			for(int i = 0; i < joysticks.Count; i++) {
				if(joysticks[i].IsValid) {
					result.Add(joysticks[i].DeviceInstance);
				}
			}
			return result;
		}
	}

	private class JoystickWrapper {
		public DeviceHandle Joystick;

		public JoystickWrapper(DeviceHandle sdxJoystick) {
			Joystick = sdxJoystick;
		}
	}

	private class DeviceStateTracker {

		private WinOverlappedNativeStructures.OVERLAPPED queryStruct;
		private WinOverlappedNativeStructures.INPUT_RECORD queryInfo;
		private NativeBuffer buffer;
		private int lastValue;

		/// <summary>
		/// The buffer is sized from the input record's cbSize, and that size is written into the
		/// buffer before any read.
		/// </summary>
		public DeviceStateTracker() {
			this.queryStruct = new WinOverlappedNativeStructures.OVERLAPPED {
				cbSize = (uint)Marshal.SizeOf(typeof(WinOverlappedNativeStructures.OVERLAPPED)),
				bOption1 = true,
				bOption2 = true,
				bOption3 = false,
				bOption4 = true,
				hEvent = IntPtr.Zero
			};
			this.queryInfo = WinOverlappedNativeStructures.INPUT_RECORD.GetNew();
			this.buffer = new NativeBuffer((int)this.queryInfo.cbSize);
			this.buffer.Write(this.queryInfo.cbSize, 0);
		}

		/// <summary>
		/// Gets if the new value is different from the last one.
		/// Updates the last value.
		/// </summary>
		/// <returns></returns>
		public bool HasChanged() {
			// lastValue starts at 0, so a first read of 0 reports no change; because a failed read
			// returns 0, a failure after a nonzero value is reported as a change.
			int newValue = ReadValue();
			if(newValue == this.lastValue) return false;
			this.lastValue = newValue;
			return true;
		}

		/// <summary>
		/// Sets the last value directly without checking whether it has changed.
		/// </summary>
		/// <param name="count"></param>
		public void SetLastValue(int count) {
			this.lastValue = count;
		}

		private int ReadValue() {
			try {
				int result = ControllerMappingRegistry.GetOverlappedResult(ref queryStruct, this.buffer);
				return result;
			} catch {
				return 0;
			}
		}
	}

	private enum ControllerKind {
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
		Code28 = 28
	}
}
