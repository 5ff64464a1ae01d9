internal partial class DirectInputManager
{
	partial class DeviceClassFilter
	{
		/// <summary>
		/// Linear scan returning the first entry whose Matches is true, or null when none match;
		/// list order decides which record wins when several match.
		/// </summary>
		public AssignmentState FindRecord(DeviceIdentity identity, DeviceClass deviceClass)
		{
			for (int i = 0, count = Entries.Count; i < count; i++)
			{
				if (Entries[i].Matches(identity, deviceClass))
				{
					return Entries[i];
				}
			}
			return null;
		}

		/// <summary>
		/// Walks backwards so RemoveAt never shifts indexes still to visit, and indexes below the
		/// current one, including skipIndex, stay valid. It removes every entry sharing either the
		/// Rewired id or the instance GUID, except the one at skipIndex.
		/// </summary>
		void RemoveMatching(int rewiredId, System.Guid instanceGuid, int skipIndex)
		{
			for (int i = Entries.Count - 1; i >= 0; i--)
			{
				if (i == skipIndex)
				{
					continue;
				}
				if (Entries[i].RewiredId == rewiredId || Entries[i].InstanceGuid == instanceGuid)
				{
					Entries.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Dumps the record count, then each record's fields with a blank line after each.
		/// </summary>
		public override string ToString()
		{
			string text = "";
			text = text + "Joystick records: " + Entries.Count + "\n";
			for (int i = 0; i < Entries.Count; i++)
			{
				text = text + "Record " + i + ":\n";
				text = text + Entries[i].ToString() + "\n\n";
			}
			return text;
		}

		public class AssignmentState
		{
			public int RewiredId;
			public System.Guid InstanceGuid;
			public System.Guid TypeIdentifierGuid;
			public int LastInputManagerId;
			public int HardwareAxisCount;
			public int HardwareButtonCount;
			public int HardwareHatCount;

			/// <summary>
			/// An equal Rewired id matches outright. Otherwise the axis, button and hat counts must
			/// all be equal before any GUID is checked. For example, with counts 6/12/1 equal on
			/// both sides and ByHardware, the result depends only on TypeIdentifierGuid equalling
			/// identityHash. Any other deviceClass value throws ArgumentOutOfRangeException.
			/// </summary>
			public bool Matches(DeviceIdentity identity, DeviceClass deviceClass)
			{
				if (identity.rewiredId == RewiredId)
				{
					return true;
				}
				if (HardwareAxisCount != identity.HardwareAxisCount)
				{
					return false;
				}
				if (HardwareButtonCount != identity.ButtonCount)
				{
					return false;
				}
				if (HardwareHatCount != identity.HatCount)
				{
					return false;
				}
				if (deviceClass == DeviceClass.ByInstanceGuid)
				{
					return InstanceGuid == identity.instanceGuid;
				}
				if (deviceClass == DeviceClass.ByHardware)
				{
					return TypeIdentifierGuid == identity.identityHash;
				}
				throw new System.ArgumentOutOfRangeException("deviceClass");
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

		public enum DeviceClass
		{
			ByInstanceGuid,
			ByHardware,
		}
	}
}
