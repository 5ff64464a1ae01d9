/*
 * Remembers joysticks as change records so that a device seen again can be matched to an earlier
 * record by its Rewired id, instance GUID or type GUID, and by its hardware axis, button and hat
 * counts. ChangeLog.AddOrUpdate either refreshes a matching record or appends a new one, then
 * prunes every other record sharing its Rewired id or instance GUID. DeviceInfo pairs a joystick
 * with a device instance. DeviceChangeDetector polls a native value and reports when it differs
 * from the previous read.
 */
using System.Collections.Generic;

partial class JoystickInputManager : Rewired.PlatformInputManager, IDirectInputSource
{
	partial class ChangeLog
	{
		/// <summary>
		/// A null joystick is ignored. Matching uses MappingMode.Any, so a record with the same
		/// Rewired id is taken even if its counts differ.
		/// </summary>
		public void AddOrUpdate(JoystickDevice joystick)
		{
			if (joystick == null)
				return;
			var count = records.Count;
			for (int i = 0; i < count; i++)
			{
				if (records[i].Matches(joystick, MappingMode.Any))
				{
					records[i].RewiredId = joystick.rewiredId;
					records[i].InstanceGuid = joystick.instanceGuid;
					records[i].TypeIdentifierGuid = joystick.persistentHash;
					records[i].LastInputManagerId = joystick.inputManagerId;
					records[i].HardwareAxisCount = joystick.HardwareAxisCount;
					records[i].HardwareButtonCount = joystick.ButtonCount2;
					records[i].HardwareHatCount = joystick.HardwareHatCount;
					// The updated record is kept while older duplicates are dropped. For example,
					// a record with guid G matched by a joystick with id 3 is rewritten to id 3,
					// and any other record with id 3 or guid G is removed.
					RemoveRecords(joystick.rewiredId, joystick.instanceGuid, i);
					return;
				}
			}
			var list = records;
			var record = new ChangeRecord();
			record.RewiredId = joystick.rewiredId;
			record.InstanceGuid = joystick.instanceGuid;
			record.TypeIdentifierGuid = joystick.persistentHash;
			record.LastInputManagerId = joystick.inputManagerId;
			record.HardwareAxisCount = joystick.HardwareAxisCount;
			record.HardwareButtonCount = joystick.ButtonCount2;
			record.HardwareHatCount = joystick.HardwareHatCount;
			list.Add(record);
			// The new record is last in the list, so its index is Count - 1.
			RemoveRecords(joystick.rewiredId, joystick.instanceGuid, records.Count - 1);
		}
		public bool ContainsRecord(JoystickDevice joystick, MappingMode mode)
		{
			var count = records.Count;
			for (int i = 0; i < count; i++)
			{
				if (records[i].Matches(joystick, mode))
					return true;
			}
			return false;
		}
		/// <summary>
		/// Returns the first match in list order, or null when none matches.
		/// </summary>
		public ChangeRecord FindRecord(JoystickDevice joystick, MappingMode mode)
		{
			int i;
			var count = records.Count;
			for (i = 0; i < count; i++)
			{
				if (records[i].Matches(joystick, mode))
					return records[i];
			}
			return null;
		}
		/// <summary>
		/// Walks backward so that each RemoveAt shifts only entries already visited. This keeps
		/// both the loop index and keepIndex valid.
		/// </summary>
		void RemoveRecords(int rewiredId, System.Guid instanceGuid, int keepIndex)
		{
			for (int i = records.Count - 1; i >= 0; i--)
			{
				if (i == keepIndex)
					continue;
				if (records[i].RewiredId == rewiredId)
				{
					records.RemoveAt(i);
					continue;
				}
				if (records[i].InstanceGuid == instanceGuid)
					records.RemoveAt(i);
			}
		}

		/// <summary>
		/// Builds a multi-line debug listing of every record.
		/// </summary>
		public override string ToString()
		{
			string text = "";
			text += "Joystick records: " + records.Count + "\n";
			for (int i = 0; i < records.Count; i++)
			{
				text += "Record " + i + ":\n" + records[i].ToString() + "\n\n";
			}
			return text;
		}
		public class ChangeRecord
		{
			public int RewiredId;
			public System.Guid InstanceGuid;
			public System.Guid TypeIdentifierGuid;
			public int LastInputManagerId;
			public int HardwareAxisCount;
			public int HardwareButtonCount;
			public int HardwareHatCount;

			/// <summary>
			/// An equal Rewired id matches at once. Otherwise the axis, button and hat counts must
			/// all agree, and then the mode decides the GUID test: Any compares the instance GUID
			/// and Exact compares the type GUID. Any other mode value throws.
			/// </summary>
			public bool Matches(JoystickDevice joystick, MappingMode mode)
			{
				if (joystick.rewiredId == RewiredId)
					return true;
				if (HardwareAxisCount != joystick.HardwareAxisCount)
					return false;
				if (HardwareButtonCount != joystick.ButtonCount2)
					return false;
				if (HardwareHatCount != joystick.HardwareHatCount)
					return false;
				switch (mode)
				{
					case MappingMode.Any:
						return InstanceGuid == joystick.instanceGuid;
					case MappingMode.Exact:
						return TypeIdentifierGuid == joystick.persistentHash;
				}
				throw new System.ArgumentOutOfRangeException("mode");
			}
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
				return text;
			}
		}

		public enum MappingMode : int
		{
			Any = 0,
			Exact = 1,
		}
	}
	class DeviceInfo
	{
		public JoystickDevice Joystick;
		public IDeviceInstance DeviceInstance;

		public bool IsLinked { get { return Joystick != null && DeviceInstance != null; } }
		public DeviceInfo(JoystickDevice joystick, IDeviceInstance deviceInstance)
		{
			Joystick = joystick;
			DeviceInstance = deviceInstance;
		}
		/// <summary>
		/// A null list yields an empty list. Entries missing either the joystick or the device
		/// instance are skipped.
		/// </summary>
		public static List<IDeviceInstance> ExtractDevices(List<DeviceInfo> infos)
		{
			if (infos == null)
				return new List<IDeviceInstance>();
			List<IDeviceInstance> result = new List<IDeviceInstance>();
			for (int i = 0; i < infos.Count; i++)
			{
				if (infos[i].IsLinked)
					result.Add(infos[i].DeviceInstance);
			}
			return result;
		}
	}
	class JoystickWrapper
	{
		public JoystickDeviceSource Joystick;
		public JoystickWrapper(JoystickDeviceSource sdxJoystick)
		{
			Joystick = sdxJoystick;
		}
	}
	class DeviceChangeDetector
	{
		uRkiCmBluKVPPrvdFNFsHXuzopg.vSHMdTuVuRTXnlbmxkEoPqMtSmD nativeInfo;
		uRkiCmBluKVPPrvdFNFsHXuzopg.lRZQCGAfDKLGnHmtEpIapAzuigP nativeConfig;
		Rewired.Utils.Classes.Data.NativeBuffer buffer;
		int lastValue;
		public DeviceChangeDetector()
		{
			// Size field is set from the marshalled struct size before the struct is passed by ref
			// to the native read.
			nativeInfo = new uRkiCmBluKVPPrvdFNFsHXuzopg.vSHMdTuVuRTXnlbmxkEoPqMtSmD()
			{
				cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(uRkiCmBluKVPPrvdFNFsHXuzopg.vSHMdTuVuRTXnlbmxkEoPqMtSmD)),
				wcUtBeDDxwVFSITgMOSMnIUwAeG = true,
				fsFFBMLGHQFgBmCVAfctEaFXKzJs = true,
				NcDiRlaFJJpAKiQGgRQDAteVKtOu = false,
				gxNLHqHrxkGrkWeBzXWEbMczsIC = true,
				CFhAlkCKxEgOlUvmZQnseKlKqKdn = System.IntPtr.Zero
			};
			nativeConfig = uRkiCmBluKVPPrvdFNFsHXuzopg.lRZQCGAfDKLGnHmtEpIapAzuigP.iDlECaaIixQcbIUSOGMKhXwVqFd();
			// Buffer is sized from the config's cbSize, and that same size is written at offset 0.
			buffer = new Rewired.Utils.Classes.Data.NativeBuffer((int)nativeConfig.cbSize);
			buffer.Write(nativeConfig.cbSize, 0);
		}
		/// <summary>
		/// The first call compares against the default 0 unless SetLastValue has seeded a baseline.
		/// A changed value becomes the new baseline.
		/// </summary>
		public bool HasChanged()
		{
			var value = ReadCurrentValue();
			if (value == lastValue)
				return false;
			lastValue = value;
			return true;
		}
		public void SetLastValue(int value)
		{
			lastValue = value;
		}
		/// <summary>
		/// Any exception is turned into 0. A failed read therefore reports no change while the last
		/// value is 0, and a change otherwise.
		/// </summary>
		int ReadCurrentValue()
		{
			try
			{
				int value = ControllerSpecLookup.jfdsPzwtaTETdHaqSnUZVDTUemu(ref nativeInfo, buffer);
				return value;
			}
			catch
			{
				return 0;
			}
		}
	}
	enum ConnectionKind : int
	{
		Slot17 = 17,
		Slot18 = 18,
		Slot19 = 19,
		Slot20 = 20,
		Slot21 = 21,
		Slot22 = 22,
		Slot23 = 23,
		Slot24 = 24,
		Slot25 = 25,
		Slot26 = 26,
		Slot27 = 27,
		Slot28 = 28,
	}
}
