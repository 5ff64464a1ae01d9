/*
 * Helper types for the platform input manager. ControllerMapRegistry keeps a list of
 * ControllerMapEntry records that are matched to a BridgedJoystick either by Rewired id or by
 * hardware counts plus a GUID. DeviceInfo pairs a joystick with its descriptor. DeviceCache polls
 * a native count and reports when it changes.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

internal partial class DeltaPlatformInputManager : Rewired.PlatformInputManager, IPlatformInput {
	private partial class ControllerMapRegistry {
		/// <summary>
		/// Returns the first entry in list order whose Matches accepts the joystick, or null when
		/// none does or the list is empty.
		/// </summary>
		public DeltaPlatformInputManager.ControllerMapRegistry.ControllerMapEntry FindRecord(DeltaPlatformInputManager.BridgedJoystick joystick, DeltaPlatformInputManager.ControllerMapRegistry.AssignmentMode mode) {
			int count = entries.Count;
			for (int i = 0; i < count; i++) {
				if (entries[i].Matches(joystick, mode)) {
					return entries[i];
				}
			}
			return null;
		}
		
		/// <summary>
		/// Walks the list backwards, so RemoveAt only shifts entries already visited. skipIndex
		/// therefore still names the same entry throughout. An entry is dropped when either its id
		/// or its instance GUID matches.
		/// </summary>
		private void RemoveRecords(int rewiredId, System.Guid instanceGuid, int skipIndex) {
			for (int i = entries.Count - 1; i >= 0; i--) {
				if (i == skipIndex) {
					continue;
				}
				if (entries[i].RewiredId == rewiredId || entries[i].InstanceGuid == instanceGuid) {
					entries.RemoveAt(i);
				}
			}
		}
		
		/// <summary>
		/// Builds a multi-line dump with a header count, then each entry's own ToString under its
		/// index.
		/// </summary>
		public override string ToString() {
			string text = "";
			text = text + "Joystick records: " + entries.Count + "\n";
			for (int i = 0; i < entries.Count; i++) {
				text = text + "Record " + i + ":\n";
				text = text + entries[i].ToString() + "\n\n";
			}
			return text;
		}
		
		
		public class ControllerMapEntry {
			public int RewiredId;
			public Guid InstanceGuid;
			public Guid TypeIdentifierGuid;
			public int LastInputManagerId;
			public int HardwareAxisCount;
			public int HardwareButtonCount;
			public int HardwareHatCount;
			/// <summary>
			/// An equal Rewired id accepts the joystick at once, skipping every other test.
			/// Otherwise the three stored hardware counts must each equal the joystick's values
			/// before the mode decides which GUID to compare. Any mode value besides the two
			/// defined ones yields false.
			/// </summary>
			public bool Matches(DeltaPlatformInputManager.BridgedJoystick joystick, DeltaPlatformInputManager.ControllerMapRegistry.AssignmentMode mode) {
				if (joystick.rewiredId == RewiredId) {
					return true;
				}
				if (HardwareAxisCount != joystick.BaseAxisCount) {
					return false;
				}
				if (HardwareButtonCount != joystick.AxisCount) {
					return false;
				}
				if (HardwareHatCount != joystick.HatCount) {
					return false;
				}
				if (mode == DeltaPlatformInputManager.ControllerMapRegistry.AssignmentMode.Instance) {
					return InstanceGuid == joystick.instanceGuid;
				}
				if (mode == DeltaPlatformInputManager.ControllerMapRegistry.AssignmentMode.TypeIdentifier) {
					return TypeIdentifierGuid == joystick.NameHashGuid;
				}
				return false;
			}
			
			public override string ToString() {
				string text = "";
				text = text + "rewiredId = " + RewiredId + "\n";
				text = text + "instanceGuid = " + InstanceGuid + "\n";
				text = text + "typeIdentifierGuid = " + TypeIdentifierGuid + "\n";
				text = text + "lastInputManagerId = " + LastInputManagerId + "\n";
				text = text + "hardwareAxisCount = " + HardwareAxisCount + "\n";
				text = text + "hardwareButtonCount = " + HardwareButtonCount + "\n";
				text = text + "hardwareHatCount = " + HardwareHatCount + "\n";
				return text;
			}
		}
		
		public enum AssignmentMode {
			Instance = 0,
			TypeIdentifier = 1,
		}
	}
	private class DeviceInfo {
		public DeltaPlatformInputManager.BridgedJoystick Joystick;
		public JoystickDescriptor DeviceInstance;
		/// <summary>
		/// True only when both the joystick and the descriptor are set; CollectDeviceInstances
		/// relies on this to filter.
		/// </summary>
		public bool IsComplete {
			get { return Joystick != null && DeviceInstance != null; }
		}
		
		public DeviceInfo(DeltaPlatformInputManager.BridgedJoystick joystick, JoystickDescriptor deviceInstance) {
			Joystick = joystick;
			DeviceInstance = deviceInstance;
		}
		
		/// <summary>
		/// A null list gives a new empty list rather than null. Incomplete pairs are skipped and
		/// the input order is kept.
		/// </summary>
		public static List<JoystickDescriptor> CollectDeviceInstances(List<DeltaPlatformInputManager.DeviceInfo> devices) {
			if (devices == null) {
				return new List<JoystickDescriptor>();
			}
			List<JoystickDescriptor> retVal = new List<JoystickDescriptor>();
			for (int i = 0; i < devices.Count; i++) {
				if (devices[i].IsComplete) {
					retVal.Add(devices[i].DeviceInstance);
				}
			}
			return retVal;
		}
	}
	private class JoystickWrapper {
		public InputPlatform2 Joystick;
		public JoystickWrapper(InputPlatform2 sdxJoystick) {
			Joystick = sdxJoystick;
		}
	}
	
	
	private class DeviceCache {
		private qdRXuPTzkUftFFBvDVhBlAbowpz.cBRqfidhxaGuPtLhGfUBZuyEeve NativeInfo;
		private qdRXuPTzkUftFFBvDVhBlAbowpz.HnJdEQvvKPCLHHnutOKyDFkjlcOR NativeDescriptor;
		private Rewired.Utils.Classes.Data.NativeBuffer StateBuffer;
		private int lastStateValue;
		public DeviceCache() {
			NativeInfo = new qdRXuPTzkUftFFBvDVhBlAbowpz.cBRqfidhxaGuPtLhGfUBZuyEeve() { size = (uint)Marshal.SizeOf(typeof(qdRXuPTzkUftFFBvDVhBlAbowpz.cBRqfidhxaGuPtLhGfUBZuyEeve)), returnAuthenticated = true, returnRemembered = true, returnUnknown = false, returnConnected = true, handle = IntPtr.Zero };
			NativeDescriptor = qdRXuPTzkUftFFBvDVhBlAbowpz.HnJdEQvvKPCLHHnutOKyDFkjlcOR.Create();
			// The state buffer is sized from the descriptor's size field, and that size is written
			// into the buffer before any read.
			StateBuffer = new Rewired.Utils.Classes.Data.NativeBuffer((int)NativeDescriptor.size);
			StateBuffer.Write(NativeDescriptor.size, 0);
		}
		/// <summary>
		/// Reports true once per change and stores the new value. For example, with a stored value
		/// of 2, reading 3 returns true; reading 3 again returns false.
		/// </summary>
		public bool HasStateChanged() {
			int state = ReadState();
			if (state != lastStateValue) {
				lastStateValue = state;
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Lets the caller set the baseline so the next HasStateChanged compares against a known
		/// value.
		/// </summary>
		public void SetLastState(int value) {
			lastStateValue = value;
		}
		
		/// <summary>
		/// Any exception is turned into 0, so a failed read counts as a change whenever the stored
		/// value is nonzero.
		/// </summary>
		private int ReadState() {
			try {
				int state = MappingCatalog.GetDeviceCount(ref NativeInfo, StateBuffer);
				return state;
			} catch { return 0; }
		}
	}
	private enum ControllerKind {
		AuxiliaryCode17 = 17,
		AuxiliaryCode18 = 18,
		AuxiliaryCode19 = 19,
		AuxiliaryCode20 = 20,
		AuxiliaryCode21 = 21,
		AuxiliaryCode22 = 22,
		AuxiliaryCode23 = 23,
		AuxiliaryCode24 = 24,
		AuxiliaryCode25 = 25,
		AuxiliaryCode26 = 26,
		AuxiliaryCode27 = 27,
		AuxiliaryCode28 = 28,
	}
}
