/*
 * Nested helper types of BufferedPlatformInput for joystick input. DeltaEncoder copies state from
 * another encoder and tests whether any per-field delta is set. ControllerRecord pairs a device
 * with its descriptor. DeviceTracker reports when a read count differs from the last one stored.
 * DeviceIdAssigner keeps a list of joystick records: AddOrUpdate writes one record per joystick
 * and drops older records that share its rewiredId or instance GUID, while Find and Contains look
 * records up by hardware counts plus a GUID chosen by AssignmentMode.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired.Utils.Classes.Data;
internal partial class BufferedPlatformInput : Rewired.PlatformInputManager, IToggleable
{
	private partial class DeltaEncoder
	{
		/// <summary>
		/// Copies computedAt directly, but fills baseline and deltaState through their own CopyFrom
		/// instead of reassigning the references. The current field is not copied.
		/// </summary>
		public void CopyFrom(BufferedPlatformInput.DeltaEncoder other)
		{
			this.computedAt = other.computedAt;
			this.baseline.CopyFrom(other.baseline);
			this.deltaState.CopyFrom(other.deltaState);
		}
		/// <summary>
		/// Returns true at the first nonzero delta field or set button flag, and false only when
		/// every field checked is zero. For example, if everything is zero except Sliders[1] = 3,
		/// the slider loop returns true.
		/// </summary>
		private bool HasChanged()
		{
			if (this.deltaState.X != 0)
			{
				return true;
			}
			if (this.deltaState.Y != 0)
			{
				return true;
			}
			if (this.deltaState.Z != 0)
			{
				return true;
			}
			if (this.deltaState.RotationX != 0)
			{
				return true;
			}
			if (this.deltaState.RotationY != 0)
			{
				return true;
			}
			// Loop bounds come from the current arrays, not from deltaState's. Each deltaState
			// array must therefore be at least as long as its matching array in current.
			for (int i = 0; i < this.current.Sliders.Length; i++)
			{
				if (this.deltaState.Sliders[i] != 0)
				{
					return true;
				}
			}
			for (int j = 0; j < this.current.PointOfViewControllers.Length; j++)
			{
				if (this.deltaState.PointOfViewControllers[j] != 0)
				{
					return true;
				}
			}
			for (int k = 0; k < this.current.Buttons.Length; k++)
			{
				// Buttons hold bools, so any true entry counts as a change.
				if (this.deltaState.Buttons[k])
				{
					return true;
				}
			}
			if (this.deltaState.VelocityX != 0)
			{
				return true;
			}
			if (this.deltaState.VelocityY != 0)
			{
				return true;
			}
			if (this.deltaState.VelocityZ != 0)
			{
				return true;
			}
			if (this.deltaState.AngularVelocityX != 0)
			{
				return true;
			}
			if (this.deltaState.AngularVelocityY != 0)
			{
				return true;
			}
			if (this.deltaState.AngularVelocityZ != 0)
			{
				return true;
			}
			for (int l = 0; l < this.current.VelocitySliders.Length; l++)
			{
				if (this.deltaState.VelocitySliders[l] != 0)
				{
					return true;
				}
			}
			if (this.deltaState.AccelerationX != 0)
			{
				return true;
			}
			if (this.deltaState.AccelerationY != 0)
			{
				return true;
			}
			if (this.deltaState.AccelerationZ != 0)
			{
				return true;
			}
			if (this.deltaState.AngularAccelerationX != 0)
			{
				return true;
			}
			if (this.deltaState.AngularAccelerationY != 0)
			{
				return true;
			}
			if (this.deltaState.AngularAccelerationZ != 0)
			{
				return true;
			}
			for (int m = 0; m < this.current.AccelerationSliders.Length; m++)
			{
				if (this.deltaState.AccelerationSliders[m] != 0)
				{
					return true;
				}
			}
			if (this.deltaState.ForceX != 0)
			{
				return true;
			}
			if (this.deltaState.ForceY != 0)
			{
				return true;
			}
			if (this.deltaState.ForceZ != 0)
			{
				return true;
			}
			if (this.deltaState.TorqueX != 0)
			{
				return true;
			}
			if (this.deltaState.TorqueY != 0)
			{
				return true;
			}
			if (this.deltaState.TorqueZ != 0)
			{
				return true;
			}
			for (int n = 0; n < this.current.ForceSliders.Length; n++)
			{
				if (this.deltaState.ForceSliders[n] != 0)
				{
					return true;
				}
			}
			return false;
		}
	}
	private class ControllerRecord
	{
		public BufferedPlatformInput.JoystickDevice Joystick;
		public JoystickDescriptor DeviceInstance;
		/// <summary>
		/// A record counts as bound only when both the joystick and its descriptor are non-null.
		/// </summary>
		public bool IsBound
		{
			get
			{
				return this.Joystick != null && this.DeviceInstance != null;
			}
		}
		public ControllerRecord(BufferedPlatformInput.JoystickDevice joystick, JoystickDescriptor deviceInstance)
		{
			this.Joystick = joystick;
			this.DeviceInstance = deviceInstance;
		}
		/// <summary>
		/// A null list gives a new empty list, and unbound records are skipped. For example, three
		/// records whose middle one has a null Joystick give two descriptors, in list order.
		/// </summary>
		public static List<JoystickDescriptor> GetDeviceInstances(List<BufferedPlatformInput.ControllerRecord> records)
		{
			if (records == null)
			{
				return new List<JoystickDescriptor>();
			}
			List<JoystickDescriptor> list = new List<JoystickDescriptor>();
			for (int i = 0; i < records.Count; i++)
			{
				if (records[i].IsBound)
				{
					list.Add(records[i].DeviceInstance);
				}
			}
			return list;
		}
	}
	private class JoystickWrapper
	{
		public DeviceInput WrappedJoystick;
		public JoystickWrapper(DeviceInput sdxJoystick)
		{
			this.WrappedJoystick = sdxJoystick;
		}
	}
	private partial class DeviceTracker
	{
		private NativeTypes.NativeStructInfo readState;
		private NativeTypes.NativeDescriptor descriptor;
		private NativeBuffer buffer;
		/// <summary>
		/// Count from the previous comparison; it starts at 0.
		/// </summary>
		private int lastCount;
		public DeviceTracker()
		{
			this.readState = new NativeTypes.NativeStructInfo
			{
				Size = (uint)Marshal.SizeOf(typeof(NativeTypes.NativeStructInfo)),
				Flag1 = true,
				Flag3 = true,
				Flag4 = false,
				Flag2 = true,
				Handle = IntPtr.Zero
			};
			this.descriptor = NativeTypes.NativeDescriptor.CreateDefault();
			this.buffer = new NativeBuffer((int)this.descriptor.Size);
			this.buffer.Write(this.descriptor.Size, 0);
		}
		/// <summary>
		/// Reads the current count and stores it when it differs. If lastCount is 2 and ReadInt
		/// returns 3, this returns true and stores 3, and the next read of 3 returns false. A first
		/// read of any nonzero value returns true, because lastCount starts at 0.
		/// </summary>
		public bool HasCountChanged()
		{
			int num = this.ReadInt();
			if (num == this.lastCount)
			{
				return false;
			}
			this.lastCount = num;
			return true;
		}
		/// <summary>
		/// Sets the baseline without reading, so the next HasCountChanged compares against this
		/// value.
		/// </summary>
		public void SetLastCount(int count)
		{
			this.lastCount = count;
		}
	}
	private class DeviceIdAssigner
	{
		public class AssignmentState
		{
			public int RewiredId;
			public Guid InstanceGuid;
			public Guid TypeIdentifierGuid;
			public int LastInputManagerId;
			public int HardwareAxisCount;
			public int HardwareButtonCount;
			public int HardwareHatCount;
			/// <summary>
			/// An equal rewiredId matches at once, whatever the counts or mode. Otherwise the axis,
			/// button (ButtonStateLimit) and hat counts must all be equal, and then the GUID chosen
			/// by mode decides. Any mode outside the two enum values throws.
			/// </summary>
			public bool Matches(BufferedPlatformInput.JoystickDevice joystick, BufferedPlatformInput.DeviceIdAssigner.AssignmentMode mode)
			{
				if (joystick.rewiredId == this.RewiredId)
				{
					return true;
				}
				if (this.HardwareAxisCount != joystick.HardwareAxisCount)
				{
					return false;
				}
				if (this.HardwareButtonCount != joystick.ButtonStateLimit)
				{
					return false;
				}
				if (this.HardwareHatCount != joystick.HardwareHatCount)
				{
					return false;
				}
				if (mode == BufferedPlatformInput.DeviceIdAssigner.AssignmentMode.ByInstanceGuid)
				{
					return this.InstanceGuid == joystick.instanceGuid;
				}
				if (mode == BufferedPlatformInput.DeviceIdAssigner.AssignmentMode.ByTypeIdentifierGuid)
				{
					return this.TypeIdentifierGuid == joystick.hashGuid;
				}
				throw new ArgumentOutOfRangeException("mode");
			}
			/// <summary>
			/// Builds one "name = value" line per field for debugging output.
			/// </summary>
			public override string ToString()
			{
				string text = "";
				text = string.Concat(new object[]
				{
					text, 
					"rewiredId = ", 
					this.RewiredId, 
					"\n"
				});
				text = string.Concat(new object[]
				{
					text, 
					"instanceGuid = ", 
					this.InstanceGuid, 
					"\n"
				});
				text += "typeIdentifierGuid = ";
				text += this.TypeIdentifierGuid;
				text += "\n";
				text = text + "lastInputManagerId = " + this.LastInputManagerId + "\n";
				text = text + "hardwareAxisCount = " + this.HardwareAxisCount + "\n";
				text = text + "hardwareButtonCount = " + this.HardwareButtonCount + "\n";
				return string.Concat(new object[]
				{
					text, 
					"hardwareHatCount = ", 
					this.HardwareHatCount, 
					"\n"
				});
			}
		}
		public enum AssignmentMode
		{
			ByInstanceGuid,
			ByTypeIdentifierGuid
		}
		private List<BufferedPlatformInput.DeviceIdAssigner.AssignmentState> records;
		public DeviceIdAssigner()
		{
			this.records = new List<BufferedPlatformInput.DeviceIdAssigner.AssignmentState>();
		}
		/// <summary>
		/// A null joystick is ignored. The first record matching by instance GUID, or by the same
		/// rewiredId, is overwritten in place. If none matches, a new record is appended. Either
		/// way, RemoveMatching then drops every other record with the same rewiredId or instance
		/// GUID, so each id and each GUID ends up in at most one record.
		/// </summary>
		public void AddOrUpdate(BufferedPlatformInput.JoystickDevice joystick)
		{
			if (joystick == null)
			{
				return;
			}
			int count = this.records.Count;
			for (int i = 0; i < count; i++)
			{
				if (this.records[i].Matches(joystick, BufferedPlatformInput.DeviceIdAssigner.AssignmentMode.ByInstanceGuid))
				{
					this.records[i].RewiredId = joystick.rewiredId;
					this.records[i].InstanceGuid = joystick.instanceGuid;
					this.records[i].TypeIdentifierGuid = joystick.hashGuid;
					this.records[i].LastInputManagerId = joystick.inputManagerId;
					this.records[i].HardwareAxisCount = joystick.HardwareAxisCount;
					this.records[i].HardwareButtonCount = joystick.ButtonStateLimit;
					this.records[i].HardwareHatCount = joystick.HardwareHatCount;
					// Runs before the return so that duplicates left from earlier adds are removed
					// even when an existing record is updated.
					this.RemoveMatching(joystick.rewiredId, joystick.instanceGuid, i);
					return;
				}
			}
			List<BufferedPlatformInput.DeviceIdAssigner.AssignmentState> list = this.records;
			BufferedPlatformInput.DeviceIdAssigner.AssignmentState state = new BufferedPlatformInput.DeviceIdAssigner.AssignmentState();
			state.RewiredId = joystick.rewiredId;
			state.InstanceGuid = joystick.instanceGuid;
			state.TypeIdentifierGuid = joystick.hashGuid;
			state.LastInputManagerId = joystick.inputManagerId;
			state.HardwareAxisCount = joystick.HardwareAxisCount;
			state.HardwareButtonCount = joystick.ButtonStateLimit;
			state.HardwareHatCount = joystick.HardwareHatCount;
			list.Add(state);
			this.RemoveMatching(joystick.rewiredId, joystick.instanceGuid, this.records.Count - 1);
		}
		/// <summary>
		/// Uses the same first-match scan as Find, but only reports whether a match exists.
		/// </summary>
		public bool Contains(BufferedPlatformInput.JoystickDevice joystick, BufferedPlatformInput.DeviceIdAssigner.AssignmentMode mode)
		{
			int count = this.records.Count;
			for (int i = 0; i < count; i++)
			{
				if (this.records[i].Matches(joystick, mode))
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Returns the first match in list order, or null when none matches.
		/// </summary>
		public BufferedPlatformInput.DeviceIdAssigner.AssignmentState Find(BufferedPlatformInput.JoystickDevice joystick, BufferedPlatformInput.DeviceIdAssigner.AssignmentMode mode)
		{
			int count = this.records.Count;
			for (int i = 0; i < count; i++)
			{
				if (this.records[i].Matches(joystick, mode))
				{
					return this.records[i];
				}
			}
			return null;
		}
		/// <summary>
		/// Walks backward so that RemoveAt never shifts an index not yet visited, and so keepIndex
		/// is passed before any lower removal could move the kept record. For example, with records
		/// [id1/g1, id2/g2, id1/g3] and RemoveMatching(1, g1, 0), index 2 is removed, index 1 stays
		/// and index 0 is kept.
		/// </summary>
		private void RemoveMatching(int rewiredId, Guid instanceGuid, int keepIndex)
		{
			for (int i = this.records.Count - 1; i >= 0; i--)
			{
				if (i != keepIndex)
				{
					if (this.records[i].RewiredId == rewiredId)
					{
						this.records.RemoveAt(i);
					}
					else if (this.records[i].InstanceGuid == instanceGuid)
					{
						this.records.RemoveAt(i);
					}
				}
			}
		}
		/// <summary>
		/// Dumps the record count, then each record's fields under its index.
		/// </summary>
		public override string ToString()
		{
			string text = "";
			text = string.Concat(new object[]
			{
				text, 
				"Joystick records: ", 
				this.records.Count, 
				"\n"
			});
			for (int i = 0; i < this.records.Count; i++)
			{
				text = text + "Record " + i + ":\n";
				text = text + this.records[i].ToString() + "\n\n";
			}
			return text;
		}
	}
}
