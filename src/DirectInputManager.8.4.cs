/*
 * Tracks joystick assignment records, snapshots of detected devices and a device-count check used
 * to notice hardware changes. ControllerAssigner keeps a list of AssignmentRequest records:
 * FindRecord returns the first one whose Matches accepts a joystick under a given mode, and
 * RemoveRecords prunes records that share an id or instance GUID with another. DeviceSnapshot
 * pairs a JoystickEntry with its DeviceInstance, and ToDeviceInstances keeps only pairs where both
 * are set. DeviceChangeDetector reads a device count through a prepared query block and reports a
 * change whenever that count differs from the last one stored.
 */
using Rewired;
using Rewired.Utils.Classes.Data;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;


internal partial class DirectInputManager : PlatformInputManager, IInputSource2
{
	private partial class ControllerAssigner
	{
		/// <summary>
		/// Scans in list order, so when several records match, the earliest one wins; returns null
		/// when none match or the list is empty.
		/// </summary>
		public AssignmentRequest FindRecord(JoystickEntry joystick, AssignmentMode mode)
		{
			int count = entries.Count;
			for (int i = 0; i < count; i++)
			{
				if (entries[i].Matches(joystick, mode))
				{
					return entries[i];
				}
			}
			return null;
		}

		/// <summary>
		/// Walks backwards so RemoveAt only shifts entries already visited, which keeps skipIndex
		/// pointing at the same record throughout. A record is dropped if either its id or its
		/// instance GUID matches, so one call can remove several records.
		/// </summary>
		private void RemoveRecords(int rewiredId, Guid instanceGuid, int skipIndex)
		{
			for (int i = entries.Count - 1; i >= 0; i--)
			{
				if (i == skipIndex)
				{
					continue;
				}
				if (entries[i].RewiredId == rewiredId || entries[i].InstanceGuid == instanceGuid)
				{
					entries.RemoveAt(i);
				}
			}
		}

		public override string ToString()
		{
			string text = "";
			text = text + "Joystick records: " + entries.Count + "\n";
			for (int i = 0; i < entries.Count; i++)
			{
				text = text + "Record " + i + ":\n" + entries[i].ToString() + "\n\n";
			}
			return text;
		}


		public class AssignmentRequest
		{
			public int RewiredId;

			public Guid InstanceGuid;

			public Guid TypeIdentifierGuid;

			public int LastInputManagerId;

			public int HardwareAxisCount;

			public int HardwareButtonCount;

			public int HardwareHatCount;

			/// <summary>
			/// An equal rewiredId accepts the record at once, even if the hardware counts differ.
			/// Otherwise the axis, button and hat counts must all be equal before the mode picks
			/// the GUID to compare. For example, with TypeIdentifier, two pads with the same counts
			/// and type GUID match even if their instance GUIDs differ. Any mode other than the two
			/// listed rejects the record.
			/// </summary>
			public bool Matches(JoystickEntry joystick, AssignmentMode mode)
			{
				if (joystick.rewiredId == RewiredId)
				{
					return true;
				}
				if (HardwareAxisCount != joystick.HardwareAxisCount)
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
				switch (mode)
				{
				case AssignmentMode.None:
					return InstanceGuid == joystick.instanceGuid;
				case AssignmentMode.TypeIdentifier:
					return TypeIdentifierGuid == joystick.typeIdentifierGuid;
				default:
					return false;
				}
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


		public enum AssignmentMode
		{
			None = 0,
			TypeIdentifier = 1
		}
	}

	private class DeviceSnapshot
	{
		public JoystickEntry Device;

		public DeviceInstance Instance;

		public bool IsComplete
		{
			get
			{
				return this.Device != null && this.Instance != null;
			}
		}

		public DeviceSnapshot(JoystickEntry joystick, DeviceInstance deviceInstance)
		{
			this.Device = joystick;
			this.Instance = deviceInstance;
		}

		/// <summary>
		/// A null list gives an empty result, not null. Snapshots missing either the device or the
		/// instance are left out.
		/// </summary>
		public static List<DeviceInstance> ToDeviceInstances(List<DirectInputManager.DeviceSnapshot> joysticks)
		{
			if (joysticks == null)
			{
				return new List<DeviceInstance>();
			}
			List<DeviceInstance> list = new List<DeviceInstance>();
			for (int i = 0; i < joysticks.Count; i++)
			{
				if (joysticks[i].IsComplete)
				{
					list.Add(joysticks[i].Instance);
				}
			}
			return list;
		}
	}

	private class LegacyJoystickWrapper
	{
		public HardwareSource Joystick;

		public LegacyJoystickWrapper(HardwareSource sdxJoystick)
		{
			this.Joystick = sdxJoystick;
		}
	}

	private class DeviceChangeDetector
	{
		private RawInputInterop.DeviceQueryBlock QueryBlock;

		private RawInputInterop.DeviceQueryFactory QueryInfo;

		private NativeBuffer ReadBuffer;

		private int lastState;

		/// <summary>
		/// Compares against the stored count and stores the new one, so a single change is reported
		/// only once. Two changes that leave the count the same go unnoticed.
		/// </summary>
		public bool HasStateChanged()
		{
			int num = this.ReadDeviceState();
			if (num == this.lastState)
			{
				return false;
			}
			this.lastState = num;
			return true;
		}

		public void SetLastState(int state)
		{
			this.lastState = state;
		}

		private int ReadDeviceState()
		{
			try
			{
				// If the native read throws, the count reads as 0. A device loss then looks the
				// same as a failed query.
				int result = DeviceStateReader.GetDeviceCount(ref this.QueryBlock, this.ReadBuffer);
				return result;
			}
			catch
			{
				return 0;
			}
		}

		public DeviceChangeDetector()
		{
			this.QueryBlock = default(RawInputInterop.DeviceQueryBlock);
			// The block's own size is stored in it before the query runs, and the buffer is
			// created with the size taken from QueryInfo.
			this.QueryBlock.size = (uint)Marshal.SizeOf(typeof(RawInputInterop.DeviceQueryBlock));
			this.QueryBlock.returnAuthenticated = true;
			this.QueryBlock.returnRemembered = true;
			this.QueryBlock.returnUnknown = false;
			this.QueryBlock.returnConnected = true;
			this.QueryBlock.handle = IntPtr.Zero;
			this.QueryInfo = RawInputInterop.DeviceQueryFactory.Create();
			this.ReadBuffer = new NativeBuffer((int)this.QueryInfo.size);
			this.ReadBuffer.Write(this.QueryInfo.size, 0);
		}
	}

	private enum JoystickKind
	{
		/// <summary>
		/// Later members count up by one from 17, ending at 28.
		/// </summary>
		Code17 = 17,
		Code18,
		Code19,
		Code20,
		Code21,
		Code22,
		Code23,
		Code24,
		Code25,
		Code26,
		Code27,
		Code28
	}
}
