/*
 * Turns a cached joystick snapshot into per-field changes, and keeps a list of controller
 * assignments. AxisFilterState compares the cached snapshot with a baseline on each ComputeDelta
 * call and stores the differences in a delta snapshot. When anything differs, it records the call
 * time and moves the baseline up to the current values. ControllerChangeTracker refreshes the
 * entry that matches a JoystickDevice by instance GUID, or appends a new one. It then calls
 * RemoveRecords with that entry's index.
 */
using UnityEngine;
using System.Collections.Generic;

using Rewired;

internal partial class JoystickInputManager : PlatformInputManager, IJoystickInputSource
{
	private partial class AxisFilterState
	{
		/// <summary>
		/// Returns the snapshot given to the constructor; ComputeDelta reads from it and never
		/// writes to it.
		/// </summary>
		public ButtonSnapshot Source { get { return cachedState; } }
		/// <summary>
		/// Holds the result of the latest ComputeDelta call and is overwritten in place by the next
		/// one.
		/// </summary>
		public ButtonSnapshot Delta { get { return delta; } }
		public bool HasChanges { get { return hasChanges; } }
		/// <summary>
		/// The time passed to the last ComputeDelta call that found a change; calls that find no
		/// change leave it as it was.
		/// </summary>
		public float UpdateTime { get { return lastEventTime; } }

		/// <summary>
		/// baseline and delta start as fresh snapshots, but the array loops in ComputeDelta index
		/// them by cachedState's array lengths, so their arrays must be at least that long.
		/// </summary>
		public AxisFilterState(ButtonSnapshot sourceState)
		{
			cachedState = sourceState;
			baseline = new ButtonSnapshot();
			delta = new ButtonSnapshot();
		}

		/// <summary>
		/// Each numeric field becomes current minus baseline. Example: baseline X 0.2 and cached X
		/// 0.5 give delta X 0.3, so HasChanges turns true, UpdateTime becomes time and baseline X
		/// becomes 0.5. A following call with X still 0.5 and nothing else moved gives delta X 0
		/// and leaves UpdateTime unchanged.
		/// </summary>
		public void ComputeDelta(float time)
		{
			smoothedValue = time;
			delta.X = cachedState.X - baseline.X;
			delta.Y = cachedState.Y - baseline.Y;
			delta.Z = cachedState.Z - baseline.Z;
			delta.RotationX = cachedState.RotationX - baseline.RotationX;
			delta.RotationY = cachedState.RotationY - baseline.RotationY;
			delta.RotationZ = cachedState.RotationZ - baseline.RotationZ;

			// Loop bounds come from cachedState, so a delta or baseline array shorter than the
			// matching cachedState array would be indexed out of range.
			for (int j = 0; j < cachedState.Sliders.Length; j++)
			{
				delta.Sliders[j] = cachedState.Sliders[j] - baseline.Sliders[j];
			}
			for (int k = 0; k < cachedState.PovControllers.Length; k++)
			{
				delta.PovControllers[k] = cachedState.PovControllers[k] - baseline.PovControllers[k];
			}
			for (int l = 0; l < cachedState.Buttons.Length; l++)
			{
				// Buttons are compared for equality instead of subtracted, so both a press and a
				// release give true for that button.
				delta.Buttons[l] = !(cachedState.Buttons[l] == baseline.Buttons[l]);
			}
			for (int m = 0; m < cachedState.VelocitySliders.Length; m++)
			{
				delta.VelocitySliders[m] = cachedState.VelocitySliders[m] - baseline.VelocitySliders[m];
			}
			for (int n = 0; n < cachedState.AccelerationSliders.Length; n++)
			{
				delta.AccelerationSliders[n] = cachedState.AccelerationSliders[n] - baseline.AccelerationSliders[n];
			}
			for (int o = 0; o < cachedState.ForceSliders.Length; o++)
			{
				delta.ForceSliders[o] = cachedState.ForceSliders[o] - baseline.ForceSliders[o];
			}
			delta.AngularVelocityY = cachedState.AngularVelocityY - baseline.AngularVelocityY;
			delta.AngularVelocityZ = cachedState.AngularVelocityZ - baseline.AngularVelocityZ;
			delta.AccelerationX = cachedState.AccelerationX - baseline.AccelerationX;
			delta.AccelerationY = cachedState.AccelerationY - baseline.AccelerationY;
			delta.AccelerationZ = cachedState.AccelerationZ - baseline.AccelerationZ;
			delta.AngularAccelerationX = cachedState.AngularAccelerationX - baseline.AngularAccelerationX;
			delta.ForceX = cachedState.ForceX - baseline.ForceX;
			delta.VelocityX = cachedState.VelocityX - baseline.VelocityX;
			delta.VelocityY = cachedState.VelocityY - baseline.VelocityY;
			delta.VelocityZ = cachedState.VelocityZ - baseline.VelocityZ;
			delta.AngularVelocityX = cachedState.AngularVelocityX - baseline.AngularVelocityX;
			delta.ForceY = cachedState.ForceY - baseline.ForceY;
			delta.ForceZ = cachedState.ForceZ - baseline.ForceZ;
			delta.TorqueX = cachedState.TorqueX - baseline.TorqueX;
			delta.TorqueY = cachedState.TorqueY - baseline.TorqueY;
			delta.TorqueZ = cachedState.TorqueZ - baseline.TorqueZ;
			delta.AngularAccelerationY = cachedState.AngularAccelerationY - baseline.AngularAccelerationY;
			delta.AngularAccelerationZ = cachedState.AngularAccelerationZ - baseline.AngularAccelerationZ;
			// Copying only when something changed is enough: when nothing differs, the baseline
			// already equals the current values, so each delta is the change since the previous
			// call.
			hasChanges = HasNonZeroDelta();
			if (hasChanges)
			{
				lastEventTime = time;
				baseline.CopyFrom(cachedState);
			}
		}

		/// <summary>
		/// Copies smoothedValue, baseline and delta from another filter; the cached source,
		/// HasChanges and UpdateTime keep this instance's own values.
		/// </summary>
		public void CopyFrom(JoystickInputManager.AxisFilterState other)
		{
			smoothedValue = other.smoothedValue;
			baseline.CopyFrom(other.baseline);
			delta.CopyFrom(other.delta);
		}

		/// <summary>
		/// Checks every delta field and returns true as soon as any of them is non-zero.
		/// </summary>
		private bool HasNonZeroDelta()
		{
			// Comparisons are exact with no tolerance, so any nonzero difference counts, and
			// arrays are walked up to cachedState's lengths just as in ComputeDelta.
			if (delta.X != 0)
			{
				return true;
			}
			if (delta.Y != 0)
			{
				return true;
			}
			if (delta.Z != 0)
			{
				return true;
			}
			if (delta.RotationX != 0)
			{
				return true;
			}
			if (delta.RotationY != 0)
			{
				return true;
			}
			if (delta.RotationZ != 0)
			{
				return true;
			}
			for (int j = 0; j < cachedState.Sliders.Length; j++)
			{
				if (delta.Sliders[j] != 0)
				{
					return true;
				}
			}
			for (int k = 0; k < cachedState.PovControllers.Length; k++)
			{
				if (delta.PovControllers[k] != 0)
				{
					return true;
				}
			}
			for (int l = 0; l < cachedState.Buttons.Length; l++)
			{
				if (delta.Buttons[l])
				{
					return true;
				}
			}
			for (int m = 0; m < cachedState.VelocitySliders.Length; m++)
			{
				if (delta.VelocitySliders[m] != 0)
				{
					return true;
				}
			}
			for (int n = 0; n < cachedState.AccelerationSliders.Length; n++)
			{
				if (delta.AccelerationSliders[n] != 0)
				{
					return true;
				}
			}
			for (int o = 0; o < cachedState.ForceSliders.Length; o++)
			{
				if (delta.ForceSliders[o] != 0)
				{
					return true;
				}
			}
			if (delta.AngularVelocityY != 0)
			{
				return true;
			}
			if (delta.AngularVelocityZ != 0)
			{
				return true;
			}
			if (delta.AccelerationX != 0)
			{
				return true;
			}
			if (delta.AccelerationY != 0)
			{
				return true;
			}
			if (delta.AccelerationZ != 0)
			{
				return true;
			}
			if (delta.AngularAccelerationX != 0)
			{
				return true;
			}
			if (delta.ForceX != 0)
			{
				return true;
			}
			if (delta.VelocityX != 0)
			{
				return true;
			}
			if (delta.VelocityY != 0)
			{
				return true;
			}
			if (delta.VelocityZ != 0)
			{
				return true;
			}
			if (delta.AngularVelocityX != 0)
			{
				return true;
			}
			if (delta.ForceY != 0)
			{
				return true;
			}
			if (delta.ForceZ != 0)
			{
				return true;
			}
			if (delta.TorqueX != 0)
			{
				return true;
			}
			if (delta.TorqueY != 0)
			{
				return true;
			}
			if (delta.TorqueZ != 0)
			{
				return true;
			}
			if (delta.AngularAccelerationY != 0)
			{
				return true;
			}
			if (delta.AngularAccelerationZ != 0)
			{
				return true;
			}
			return false;
		}
	}

	private partial class ControllerChangeTracker
	{
		/// <summary>
		/// Upsert scans this list in order and updates the first entry that matches by instance
		/// GUID, appending only when none does.
		/// </summary>
		private List<JoystickInputManager.ControllerChangeTracker.ControllerAssignment> entries;

		public ControllerChangeTracker()
		{
			entries = new List<JoystickInputManager.ControllerChangeTracker.ControllerAssignment>();
		}

		public void Upsert(JoystickInputManager.JoystickDevice device)
		{
			// Null devices are ignored, and nothing is added or changed.
			if (device == null)
			{
				return;
			}
			int count = entries.Count;
			int j = 0;
			while (true)
			{
				if (j >= count)
				{
					break;
				}
				else
				{
					// On a match, every stored field is refreshed from the device, including the
					// rewired id and type GUID, which may differ from what was recorded before.
					if (entries[j].Matches(device, JoystickInputManager.ControllerChangeTracker.ChangeKind.ByInstanceGuid))
					{
						entries[j].RewiredId = device.rewiredId;
						entries[j].InstanceGuid = device.instanceGuid;
						entries[j].TypeIdentifierGuid = device.hashedGuid;
						entries[j].LastInputManagerId = device.inputManagerId;
						entries[j].HardwareAxisCount = device.HardwareAxisCount;
						entries[j].HardwareButtonCount = device.ButtonCount;
						entries[j].HardwareHatCount = device.HardwareHatCount;
						// Passes the index of the entry just refreshed, and the function returns
						// right after, so no new entry is appended.
						RemoveRecords(device.rewiredId, device.instanceGuid, j);
						return;
					}
					j++;
				}
			}
			List<JoystickInputManager.ControllerChangeTracker.ControllerAssignment> list = entries;
			JoystickInputManager.ControllerChangeTracker.ControllerAssignment entry = new JoystickInputManager.ControllerChangeTracker.ControllerAssignment();
			entry.RewiredId = device.rewiredId;
			entry.InstanceGuid = device.instanceGuid;
			entry.TypeIdentifierGuid = device.hashedGuid;
			entry.LastInputManagerId = device.inputManagerId;
			entry.HardwareAxisCount = device.HardwareAxisCount;
			entry.HardwareButtonCount = device.ButtonCount;
			entry.HardwareHatCount = device.HardwareHatCount;
			list.Add(entry);
			// Count - 1 is the index of the entry just appended.
			RemoveRecords(device.rewiredId, device.instanceGuid, entries.Count - 1);
		}
	}
}
