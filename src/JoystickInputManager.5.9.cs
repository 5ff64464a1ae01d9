/*
 * Nested helpers for the joystick input manager: a store of per-joystick snapshots (ids, GUIDs,
 * axis, button and hat counts), a joystick/device-instance pairing, a joystick holder, and a
 * poller that detects changes in a native raw-input device count. UpdateRecord either refreshes
 * the snapshot matching a live joystick or appends a new one, then prunes any other snapshot
 * sharing its rewired id or instance GUID, so ContainsMatch and FindRecord see at most one entry
 * per id and per GUID.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Rewired.Utils.Classes.Data;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IDirectInputSource
{
	/// <summary>
	/// Only the first member has an explicit value, so the members run consecutively from 17
	/// through 28.
	/// </summary>
	private enum ControllerReportCode
	{
		ReportCode17 = 17,

		ReportCode18,

		ReportCode19,

		ReportCode20,

		ReportCode21,

		ReportCode22,

		ReportCode23,

		ReportCode24,

		ReportCode25,

		ReportCode26,

		ReportCode27,

		ReportCode28,
	}

	private partial class JoystickRecordStore
	{
		public class BufferSegment
		{
			public int rewiredId2;

			public Guid instanceGuid2;

			public Guid typeIdentifierGuid;

			public int inputManagerId2;

			public int hardwareAxisCount;

			public int hardwareButtonCount;

			public int hardwareHatCount;

			/// <summary>
			/// An equal rewired id matches at once, whatever the mode; otherwise axis, button and
			/// hat counts must all agree before the GUID chosen by the mode is compared, and an
			/// unlisted mode never matches.
			/// </summary>
			public bool Matches(Joystick a, RecordMatchMode b)
			{
				if (a.rewiredId == rewiredId2)
				{
					return true;
				}
				if (hardwareAxisCount != a.axisBase)
				{
					return false;
				}
				if (hardwareButtonCount != a.buttonBase)
				{
					return false;
				}
				if (hardwareHatCount != a.hatCount)
				{
					return false;
				}
				if (b == RecordMatchMode.ByInstanceGuid)
				{
					return instanceGuid2 == a.instanceGuid;
				}
				if (b == RecordMatchMode.ByTypeIdentifier)
				{
					return typeIdentifierGuid == a.signatureGuid;
				}
				return false;
			}

			public override string ToString()
			{
				string text = "";
				object obj = text;
				text = string.Concat(obj, "rewiredId = ", rewiredId2, "\n");
				object obj2 = text;
				text = string.Concat(obj2, "instanceGuid = ", instanceGuid2, "\n");
				object obj3 = text;
				text = string.Concat(obj3, "typeIdentifierGuid = ", typeIdentifierGuid, "\n");
				object obj4 = text;
				text = string.Concat(obj4, "lastInputManagerId = ", inputManagerId2, "\n");
				object obj5 = text;
				text = string.Concat(obj5, "hardwareAxisCount = ", hardwareAxisCount, "\n");
				object obj6 = text;
				text = string.Concat(obj6, "hardwareButtonCount = ", hardwareButtonCount, "\n");
				object obj7 = text;
				return string.Concat(obj7, "hardwareHatCount = ", hardwareHatCount, "\n");
			}
		}

		public enum RecordMatchMode
		{
			ByInstanceGuid,

			ByTypeIdentifier,
		}

		/// <summary>
		/// Null is ignored. Example: records [A(id 1, g1), B(id 2, g2)] and a joystick with id 2,
		/// GUID g1 and equal counts: A matches by GUID at index 0 and is rewritten to id 2, then B
		/// is removed because it also carries id 2.
		/// </summary>
		public void UpdateRecord(Joystick a)
		{
			if (a == null)
			{
				return;
			}
			int count = records.Count;
			for (int i = 0; i < count; i++)
			{
				if (records[i].Matches(a, RecordMatchMode.ByInstanceGuid))
				{
					records[i].rewiredId2 = a.rewiredId;
					records[i].instanceGuid2 = a.instanceGuid;
					records[i].typeIdentifierGuid = a.signatureGuid;
					records[i].inputManagerId2 = a.inputManagerId;
					records[i].hardwareAxisCount = a.axisBase;
					records[i].hardwareButtonCount = a.buttonBase;
					records[i].hardwareHatCount = a.hatCount;
					RemoveStaleRecords(a.rewiredId, a.instanceGuid, i);
					return;
				}
			}
			BufferSegment record = new BufferSegment();
			record.rewiredId2 = a.rewiredId;
			record.instanceGuid2 = a.instanceGuid;
			record.typeIdentifierGuid = a.signatureGuid;
			record.inputManagerId2 = a.inputManagerId;
			record.hardwareAxisCount = a.axisBase;
			record.hardwareButtonCount = a.buttonBase;
			record.hardwareHatCount = a.hatCount;
			records.Add(record);
			RemoveStaleRecords(a.rewiredId, a.instanceGuid, records.Count - 1);
		}

		/// <summary>
		/// Walks backwards so that RemoveAt does not shift indices still to be visited; index n,
		/// the record just written, is always kept.
		/// </summary>
		private void RemoveStaleRecords(int a, Guid b, int n)
		{
			for (int num = records.Count - 1; num >= 0; num--)
			{
				if (num != n && (records[num].rewiredId2 == a || records[num].instanceGuid2 == b))
				{
					records.RemoveAt(num);
				}
			}
		}

		public bool ContainsMatch(Joystick a, RecordMatchMode b)
		{
			int count = records.Count;
			for (int i = 0; i < count; i++)
			{
				if (records[i].Matches(a, b))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the first match in list order, or null when none matches.
		/// </summary>
		public BufferSegment FindRecord(Joystick a, RecordMatchMode b)
		{
			int count = records.Count;
			for (int i = 0; i < count; i++)
			{
				if (records[i].Matches(a, b))
				{
					return records[i];
				}
			}
			return null;
		}

		public override string ToString()
		{
			string text = "";
			object obj = text;
			text = string.Concat(obj, "Joystick records: ", records.Count, "\n");
			for (int i = 0; i < records.Count; i++)
			{
				object obj2 = text;
				text = string.Concat(obj2, "Record ", i, ":\n");
				text = text + records[i].ToString() + "\n\n";
			}
			return text;
		}
	}

	private class DeviceInfoEntry
	{
		public Joystick Joystick;

		public DeviceInstance DeviceInstance;

		/// <summary>
		/// GetDeviceInstances returns the device instance only for entries where this is true.
		/// </summary>
		public bool IsComplete => Joystick != null && DeviceInstance != null;

		public DeviceInfoEntry(Joystick joystick, DeviceInstance deviceInstance)
		{
			Joystick = joystick;
			DeviceInstance = deviceInstance;
		}

		public static List<DeviceInstance> GetDeviceInstances(List<DeviceInfoEntry> joysticks)
		{
			// A null list yields an empty list rather than null.
			if (joysticks == null)
			{
				return new List<DeviceInstance>();
			}
			List<DeviceInstance> list = new List<DeviceInstance>();
			for (int i = 0; i < joysticks.Count; i++)
			{
				if (joysticks[i].IsComplete)
				{
					list.Add(joysticks[i].DeviceInstance);
				}
			}
			return list;
		}
	}

	private class JoystickHolder
	{
		public PlatformJoystick Device;

		public JoystickHolder(PlatformJoystick sdxJoystick)
		{
			Device = sdxJoystick;
		}
	}

	private class DeviceRefreshScheduler
	{
		private NativeRawInput.RawInputDeviceInfo rawInfo;

		private NativeRawInput.RawInputQuery rawQuery;

		private NativeBuffer buffer;

		/// <summary>
		/// Last device count seen; it starts at 0 unless SetLastState seeds it.
		/// </summary>
		private int lastState;

		public DeviceRefreshScheduler()
		{
			// Size carries the marshalled size of the struct.
			rawInfo = new NativeRawInput.RawInputDeviceInfo
			{
				Size = (uint)Marshal.SizeOf(typeof(NativeRawInput.RawInputDeviceInfo)),
				returnAuthenticated = true,
				returnRemembered = true,
				returnUnknown = false,
				returnConnected = true,
				handle = IntPtr.Zero
			};
			rawQuery = NativeRawInput.RawInputQuery.CreateDefaultHeader();
			buffer = new NativeBuffer((int)rawQuery.Size);
			// Writes the query size at offset 0, so the buffer begins with that value before any
			// read.
			buffer.Write(rawQuery.Size, 0);
		}

		/// <summary>
		/// Example: with lastState 0, a read of 3 returns true and stores 3; a second read of 3
		/// returns false.
		/// </summary>
		public bool HasChanged()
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
		/// Sets the baseline directly, so the next HasChanged compares against this value instead
		/// of the last read.
		/// </summary>
		public void SetLastState(int a)
		{
			lastState = a;
		}

		private int ReadState()
		{
			try
			{
				return RawInputApi.GetDeviceCount(ref rawInfo, buffer);
			}
			catch
			{
				// Any exception reads as 0 devices, which HasChanged reports as a change whenever
				// the stored count is not 0.
				return 0;
			}
		}
	}
}
