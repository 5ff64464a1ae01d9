/*
 * Holds helper types for a joystick manager. AssignmentStrategy matches its shared MapEntries list
 * against a JoystickEntry under a chosen policy, and removes records that share an id or instance
 * GUID. DeviceRecord pairs a joystick with its ControllerConfig. DeviceChangeTracker polls a
 * native stamp and reports when it differs from the last one seen.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils.Classes.Data;

internal partial class DirectInputJoystickManager : PlatformInputManager, IPlatformInputSource
{
	private partial class AssignmentStrategy
	{
		public enum AssignmentPolicy
		{
			ByInstanceGuid,
			ByTypeGuid
		}

		/// <summary>
		/// Deferred iterator: nothing is tested until the caller enumerates, and the count is read
		/// once when enumeration starts.
		/// </summary>
		public IEnumerable<AssignmentCandidate> EnumerateMatching(JoystickEntry joystick, AssignmentPolicy policy)
		{
			int recordCount = MapEntries.Count;
			for (int i = 0; i < recordCount; i++)
			{
				if (MapEntries[i].Matches(joystick, policy))
				{
					yield return MapEntries[i];
				}
			}
		}

		/// <summary>
		/// Walks backward so that RemoveAt never shifts an index still to be visited. Because only
		/// higher indices are removed before lower ones are tested, skipIndex keeps pointing at the
		/// same record throughout.
		/// </summary>
		private void RemoveRecords(int rewiredId, Guid instanceGuid, int skipIndex)
		{
			for (int i = MapEntries.Count - 1; i >= 0; i--)
			{
				if (i == skipIndex)
				{
					continue;
				}
				// A record is removed if either key matches, so one call can drop several records.
				if (MapEntries[i].RewiredId == rewiredId || MapEntries[i].InstanceGuid == instanceGuid)
				{
					MapEntries.RemoveAt(i);
				}
			}
		}

		public override string ToString()
		{
			string text = "";
			text = text + "Joystick records: " + MapEntries.Count + "\n";
			for (int i = 0; i < MapEntries.Count; i++)
			{
				text = text + "Record " + i + ":\n";
				text = text + MapEntries[i].ToString() + "\n\n";
			}
			return text;
		}

		public class AssignmentCandidate
		{
			public int RewiredId;
			public Guid InstanceGuid;
			public Guid TypeIdentifierGuid;
			public int LastInputManagerId;
			public int HardwareAxisCount;
			public int HardwareButtonCount;
			public int HardwareHatCount;

			/// <summary>
			/// An equal rewiredId accepts the record at once, whatever the hardware fields or
			/// policy. Otherwise all three hardware fields must equal the joystick values they are
			/// compared with before the policy's GUID check decides.
			/// </summary>
			public bool Matches(JoystickEntry joystick, AssignmentPolicy policy)
			{
				if (joystick.rewiredId == RewiredId)
				{
					return true;
				}
				if (HardwareAxisCount != joystick.vendorId)
				{
					return false;
				}
				if (HardwareButtonCount != joystick.ButtonCount)
				{
					return false;
				}
				if (HardwareHatCount != joystick.HatCount)
				{
					return false;
				}
				if (policy == AssignmentPolicy.ByInstanceGuid)
				{
					return InstanceGuid == joystick.instanceGuid;
				}
				if (policy == AssignmentPolicy.ByTypeGuid)
				{
					return TypeIdentifierGuid == joystick.hashedGuid;
				}
				// Reached only for a policy value outside the two declared members.
				throw new NotSupportedException();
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
				text = text + "hardwareHatCount = " + HardwareHatCount + "\n";
				return text;
			}
		}
	}

	private class DeviceRecord
	{
		public JoystickEntry Joystick;

		public ControllerConfig DeviceInstance;

		/// <summary>
		/// Both references must be non-null; GetDeviceInstances relies on this to skip incomplete
		/// records.
		/// </summary>
		public bool HasJoystickAndDevice => Joystick != null && DeviceInstance != null;

		public DeviceRecord(JoystickEntry joystick, ControllerConfig deviceInstance)
		{
			Joystick = joystick;
			DeviceInstance = deviceInstance;
		}

		/// <summary>
		/// A null list yields a new empty list rather than null, so callers can iterate the result
		/// directly.
		/// </summary>
		public static List<ControllerConfig> GetDeviceInstances(List<DeviceRecord> records)
		{
			if (records == null)
			{
				return new List<ControllerConfig>();
			}
			List<ControllerConfig> result = new List<ControllerConfig>();
			for (int i = 0; i < records.Count; i++)
			{
				if (records[i].HasJoystickAndDevice)
				{
					result.Add(records[i].DeviceInstance);
				}
			}
			return result;
		}
	}

	private class JoystickHandleHolder
	{
		public DeviceInstanceReader Device;

		public JoystickHandleHolder(DeviceInstanceReader sdxJoystick)
		{
			Device = sdxJoystick;
		}
	}

	private class DeviceChangeTracker
	{
		private NativeStructs.NativeDeviceInfo nativeInfo;

		private NativeStructs.NativeStructLayout structLayout;

		private NativeBuffer nativeBuffer;

		private int lastStamp;

		public DeviceChangeTracker()
		{
			nativeInfo = default(NativeStructs.NativeDeviceInfo);
			// cbSize is set to the managed marshalled size of the struct before any native call
			// receives it.
			nativeInfo.cbSize = (uint)Marshal.SizeOf(typeof(NativeStructs.NativeDeviceInfo));
			nativeInfo.iCDHEKSvAjWRCKrINHjqERgrVPx = true;
			nativeInfo.vpOLByYOeHyjPuSnJgpTPpbQxQe = true;
			nativeInfo.ZATERQekOLCUEVwIHgfIlMREPb = false;
			nativeInfo.yHQpHKOLIrAFsiWhiDGqdMUhiDdR = true;
			nativeInfo.YzcxGYTOGTDrpdErYclAnDcXdoK = IntPtr.Zero;
			structLayout = NativeStructs.NativeStructLayout.wbmfEIzxFqkjhEZwTQDqIuIGImO();
			nativeBuffer = new NativeBuffer((int)structLayout.cbSize);
			// Writes the layout's own size at offset 0 of a buffer allocated with exactly that
			// size.
			nativeBuffer.Write(structLayout.cbSize, 0);
		}

		/// <summary>
		/// lastStamp starts at 0, so the first nonzero stamp reports a change. Example: stamps 0,
		/// 5, 5, 7 give false, true, false, true.
		/// </summary>
		public bool HasChanged()
		{
			int stamp = ReadStamp();
			if (stamp == lastStamp)
			{
				return false;
			}
			lastStamp = stamp;
			return true;
		}

		public void SetLastStamp(int stamp)
		{
			lastStamp = stamp;
		}

		private int ReadStamp()
		{
			try
			{
				int result = ControllerMappingLoader.bcubuBvXCQFBfbPGJAcjRedJTLJa(ref nativeInfo, nativeBuffer);
				return result;
			}
			catch
			{
				// Any exception becomes stamp 0, so a failure after a nonzero stamp reports one
				// change.
				return 0;
			}
		}
	}

	private enum ControllerInfo
	{
		/// <summary>
		/// Later members count up from 17, so Button28 equals 28.
		/// </summary>
		Button17 = 17,
		Button18,
		Button19,
		Button20,
		Button21,
		Button22,
		Button23,
		Button24,
		Button25,
		Button26,
		Button27,
		Button28
	}
}
