/*
 * Helper types that keep a list of device records and match a connecting joystick against them,
 * pair connection data with a device instance, wrap a joystick source and poll a native device
 * state count for changes. A record matches a joystick when their rewired ids are equal; otherwise
 * the axis, button and hat counts must all agree before a GUID is compared, chosen by the
 * assignment kind. The change tracker keeps the last count it read, so each poll is compared
 * against the one before it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Rewired.Utils.Classes.Data;

internal partial class DirectInputPlatformManager : Rewired.PlatformInputManager, IControllerInput
{
	private partial class ControllerAssigner
	{

		public enum AssignmentKind
		{
			ByInstanceGuid,
			ByTypeGuid
		}

		/// <summary>
		/// Linear scan that stops at the first matching record; an empty list returns false.
		/// </summary>
		public bool ContainsMatch(ControllerConnectionArgs joystick, AssignmentKind matchMode)
		{
			int num = entries.Count;
			for (int i = 0; i < num; i++)
			{
				if (entries[i].Matches(joystick, matchMode))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Lazy iterator that yields matches in list order; the record count is read once, when
		/// enumeration starts.
		/// </summary>
		public IEnumerable<DeviceEntry> EnumerateMatches(ControllerConnectionArgs joystick, AssignmentKind matchMode)
		{
			int recordCount = entries.Count;
			for (int recordIndex = 0; recordIndex < recordCount; recordIndex++)
			{
				if (entries[recordIndex].Matches(joystick, matchMode))
				{
					yield return entries[recordIndex];
				}
			}
		}

		/// <summary>
		/// Walks backwards so that RemoveAt does not shift records not yet visited. It drops every
		/// record that shares either the id or the instance GUID, except the one at keepIndex; an
		/// index of -1 keeps none.
		/// </summary>
		private void RemoveRecords(int rewiredId, Guid instanceGuid, int keepIndex)
		{
			for (int num = entries.Count - 1; num >= 0; num--)
			{
				if (num != keepIndex && (entries[num].RewiredId == rewiredId || entries[num].InstanceGuid == instanceGuid))
				{
					entries.RemoveAt(num);
				}
			}
		}

		public override string ToString()
		{
			string text = "";
			text = text + "Joystick records: " + entries.Count + "\n";
			for (int i = 0; i < entries.Count; i++)
			{
				text = text + "Record " + i + ":\n";
				text = string.Concat(text, entries[i].ToString(), "\n\n");
			}
			return text;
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
			/// An equal rewiredId matches whatever the hardware is. Otherwise, for example, 6 axes
			/// against 5 rejects at once. With equal counts, ByTypeGuid compares TypeIdentifierGuid
			/// with identityHash. Any other mode throws.
			/// </summary>
			public bool Matches(ControllerConnectionArgs joystick, AssignmentKind matchMode)
			{
				if (joystick.rewiredId == RewiredId)
				{
					return true;
				}
				if (HardwareAxisCount != joystick.sourceAxisCount)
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
				if (matchMode == AssignmentKind.ByInstanceGuid)
				{
					return InstanceGuid == joystick.instanceGuid;
				}
				if (matchMode == AssignmentKind.ByTypeGuid)
				{
					return TypeIdentifierGuid == joystick.identityHash;
				}
				throw new NotImplementedException();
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
	}

	private class JoystickEntry
	{
		public ControllerConnectionArgs joystick;

		public DeviceInstance deviceInstance;

		/// <summary>
		/// True only when both the connection args and the device instance are set.
		/// </summary>
		public bool IsComplete
		{
			get
			{
				if (joystick != null)
				{
					return deviceInstance != null;
				}
				return false;
			}
		}

		public JoystickEntry(ControllerConnectionArgs joystick, DeviceInstance deviceInstance)
		{
			this.joystick = joystick;
			this.deviceInstance = deviceInstance;
		}

		/// <summary>
		/// A null list gives a new empty list, and incomplete entries are skipped, so every
		/// returned instance is non-null.
		/// </summary>
		public static List<DeviceInstance> ExtractDeviceInstances(List<JoystickEntry> entries)
		{
			if (entries == null)
			{
				return new List<DeviceInstance>();
			}
			List<DeviceInstance> list = new List<DeviceInstance>();
			for (int i = 0; i < entries.Count; i++)
			{
				if (entries[i].IsComplete)
				{
					list.Add(entries[i].deviceInstance);
				}
			}
			return list;
		}
	}

	private class JoystickWrapper
	{
		public JoystickSource joystick;

		public JoystickWrapper(JoystickSource sdxJoystick)
		{
			joystick = sdxJoystick;
		}
	}

	private class DeviceChangeTracker
	{
		private NativeInterop.NativeDeviceHeader header;

		private NativeInterop.NativeLayoutFactory layout;

		private NativeBuffer buffer;

		private int lastStateCount;

		public DeviceChangeTracker()
		{
			header = new NativeInterop.NativeDeviceHeader
			{
				Size = (uint)Marshal.SizeOf(typeof(NativeInterop.NativeDeviceHeader)),
				Flag1 = true,
				Flag2 = true,
				Flag3 = false,
				Flag4 = true,
				Context = IntPtr.Zero
			};
			layout = NativeInterop.NativeLayoutFactory.CreateDefaultHeader();
			// The buffer is allocated at the layout's size, and that size is also written at
			// offset 0.
			buffer = new NativeBuffer((int)layout.Size);
			buffer.Write(layout.Size, 0);
		}

		/// <summary>
		/// Example: the last count is 3 and the read gives 4, so it returns true and stores 4; the
		/// next read of 4 returns false.
		/// </summary>
		public bool HasStateChanged()
		{
			int num = ReadStateCount();
			if (num == lastStateCount)
			{
				return false;
			}
			lastStateCount = num;
			return true;
		}

		/// <summary>
		/// Sets the baseline without polling, so the next HasStateChanged compares against this
		/// value.
		/// </summary>
		public void SetLastStateCount(int count)
		{
			lastStateCount = count;
		}

		private int ReadStateCount()
		{
			try
			{
				// Any exception reads as a count of 0, so a failing call reports a change once
				// whenever the stored count is nonzero.
				return CapabilityCatalog.GetDeviceStateCount(ref header, buffer);
			}
			catch
			{
				return 0;
			}
		}
	}

	private enum HardwareKind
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
		Code28 = 28
	}
}
