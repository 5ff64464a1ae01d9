/*
 * Keeps a lock-protected list of DirectInput joysticks in step with the attached game controllers.
 * PollPendingRefresh starts deviceListGate once the device list is flagged as changed. When the
 * gate reports ready, RefreshIfChanged compares its device GUIDs with joystickEntries and, on any
 * difference, calls RebuildJoystickEntries to build, number and swap in a new list under syncLock.
 * Ids are taken first from a matching previous device, then from a registry record, and otherwise
 * the lowest free input manager id is used. UpdateJoysticks updates each connected device under
 * the same lock.
 */
using Rewired;
using Rewired.Libraries.SharpDX.DirectInput;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

internal partial class DirectInputJoystickManager : PlatformInputManager, IInputSource2
{
	/// <summary>
	/// Only complete, non-null entries are kept, and an entry whose hardware initialization throws
	/// is dropped silently. changedCount counts the kept joysticks that use an alternate name and
	/// is passed to the poller before the lock is taken.
	/// </summary>
	private void RebuildJoystickEntries(List<JoystickDeviceEntry> a)
	{
		List<JoystickDevice> list = new List<JoystickDevice>();
		changedCount = 0;
		int num = ((a != null) ? a.Count : 0);
		for (int num2 = 0; num2 < num; num2++)
		{
			if (a[num2] == null || !a[num2].IsComplete)
			{
				continue;
			}
			try
			{
				JoystickDevice joystick = a[num2].Joystick;
				joystick.InitializeHardware();
				if (joystick.useAlternateName)
				{
					changedCount++;
				}
				list.Add(joystick);
			}
			catch (Exception)
			{
			}
		}
		devicePoller.ResetLastStateId(changedCount);
		object obj = syncLock;
		Monitor.Enter(obj);
		try
		{
			List<JoystickDevice> list2 = joystickEntries;
			int previousCount = connectedDeviceCount;
			int num3 = list.Count;
			// Ids are assigned before the events below fire, so each UpdateControllerInfo handler
			// receives a joystick that already carries its ids.
			AssignJoystickIds(previousCount, num3, list2, list);
			for (int num4 = 0; num4 < num3; num4++)
			{
				if ((object)_UpdateControllerInfoEvent != null)
				{
					_UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs(list[num4]));
				}
			}
			SyncDevices(list2, list, false);
			SyncDevices(list, list2, true);
			RemoveStaleDevices(list, list2);
			// The list and connectedDeviceCount are replaced together inside the lock, because
			// UpdateJoysticks loops to connectedDeviceCount over joystickEntries.
			joystickEntries = list;
			connectedDeviceCount = list.Count;
		}
		finally
		{
			Monitor.Exit(obj);
		}
	}

	/// <summary>
	/// o stays empty unless a record is found for the product GUID key. The key is lowercased with
	/// the invariant culture, and lookup errors are swallowed.
	/// </summary>
	private void LoadControllerInfo(JoystickDevice a, DeviceQuery b, out string o)
	{
		o = string.Empty;
		if (a == null || b == null)
		{
			return;
		}
		string text = DeviceChangeArgsFactory.GetDeviceKey(b.ProductGuid);
		if (!string.IsNullOrEmpty(text))
		{
			try
			{
				ControllerRecord record = ControllerLookup.Find(text.ToLower(CultureInfo.InvariantCulture));
				if (record != null)
				{
					a.useAlternateName = record.UseAlternateName;
					a.alternateName = record.AlternateName;
					o = ControllerInfoBuilder.Build(record, a.baseGuid, a.fallbackName, a.alternateName);
					record.Dispose();
				}
			}
			catch (Exception)
			{
			}
		}
	}

	private void UpdateJoysticks()
	{
		object obj = syncLock;
		Monitor.Enter(obj);
		try
		{
			for (int num = 0; num < connectedDeviceCount; num++)
			{
				try
				{
					JoystickDevice joystick = joystickEntries[num];
					if (joystick == null || !joystick.TryOpenHandle())
					{
						continue;
					}
					// Virtual joysticks are skipped only while polling is enabled. Non-virtual
					// ones are updated whenever their handle opens.
					if (!isPollingEnabled || !joystick.isVirtual)
					{
						joystick.Update();
					}
				}
				catch
				{
				}
			}
		}
		finally
		{
			Monitor.Exit(obj);
		}
	}

	private IList<DeviceInstance> GetDirectInputDevices()
	{
		try
		{
			IList<DeviceInstance> devices = directInput.GetDevices(DeviceTypes.GameController, DeviceEnumerationFlags.AttachedOnly);
			// lastDeviceCount is 0 when the enumeration returns null or throws.
			lastDeviceCount = ((devices != null) ? devices.Count : 0);
			return devices;
		}
		catch
		{
			Logger.LogError("Error getting devices from Direct Input!");
			lastDeviceCount = 0;
			return Utils.EmptyObjects<DeviceInstance>.EmptyReadOnlyIListT;
		}
	}

	private void RefreshDevices()
	{
		directInput.GetDevices();
	}

	/// <summary>
	/// a and o are the previous count and list, b and v the new ones. v is sorted by secondary
	/// index so matching follows that order, then re-sorted by index. Devices that are still
	/// unmatched take the lowest free input manager id and a new rewired id.
	/// </summary>
	private void AssignJoystickIds(int a, int b, List<JoystickDevice> o, List<JoystickDevice> v)
	{
		if (b > 0)
		{
			v.Sort(JoystickDevice.CompareBySecondaryIndex);
		}
		if (a > 0 && b > 0)
		{
			AssignDevicesToSlots(b, v, a, o, DeviceRegistry.AssignmentMode.InstanceGuid);
		}
		AssignUnmatchedDevices(b, v, DeviceRegistry.AssignmentMode.InstanceGuid);
		for (int num = 0; num < b; num++)
		{
			JoystickDevice joystick = v[num];
			if (joystick != null && joystick.inputManagerId < 0)
			{
				joystick.inputManagerId = GetNextInputManagerId(v);
				joystick.rewiredId = getNewJoystickId();
				slotRegistry.RegisterDevice(joystick);
			}
		}
		v.Sort(JoystickDevice.CompareByIndex);
	}

	/// <summary>
	/// Resets to -1 every entry holding id o, except the one at index b.
	/// </summary>
	private void ClearInputManagerId(List<JoystickDevice> a, int b, int o)
	{
		int count = a.Count;
		for (int i = 0; i < count; i++)
		{
			if (i != b && a[i] != null && a[i].inputManagerId == o)
			{
				a[i].inputManagerId = -1;
			}
		}
	}

	private bool IsInputManagerIdFree(List<JoystickDevice> a, int b)
	{
		int count = a.Count;
		for (int i = 0; i < count; i++)
		{
			if (a[i] != null && a[i].inputManagerId == b)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Returns the smallest id no entry holds: with ids {0, 1, 3} it returns 2. With an empty list
	/// it returns 0.
	/// </summary>
	private int GetNextInputManagerId(List<JoystickDevice> a)
	{
		int candidate = 0;
		while (true)
		{
			bool flag = false;
			int count = a.Count;
			for (int num = 0; num < count; num++)
			{
				if (a[num] != null && a[num].inputManagerId == candidate)
				{
					flag = true;
					break;
				}
			}
			if (!flag)
			{
				return candidate;
			}
			candidate++;
		}
	}

	private bool ContainsRewiredId(List<JoystickDevice> a, int b)
	{
		if ((object)a == null)
		{
			return false;
		}
		for (int i = 0; i < a.Count; i++)
		{
			if (a[i].rewiredId == b)
			{
				return true;
			}
		}
		return false;
	}

	private void AssignDevicesToSlots(int a, List<JoystickDevice> b, int o, List<JoystickDevice> v, DeviceRegistry.AssignmentMode w)
	{
		// Strict mode needs match level 2, and every other mode accepts level 1.
		int requiredLevel = ((w == DeviceRegistry.AssignmentMode.Strict) ? 2 : 1);
		for (int i = 0; i < a; i++)
		{
			JoystickDevice joystick = b[i];
			if (joystick == null || joystick.inputManagerId >= 0)
			{
				continue;
			}
			for (int j = 0; j < o; j++)
			{
				JoystickDevice previous = v[j];
				if (previous == null)
				{
					continue;
				}
				// A previous device whose rewired id is already held by a new device is skipped,
				// so two devices cannot take the same rewired id. The first previous device that
				// passes both checks is used.
				if (ContainsRewiredId(b, previous.rewiredId))
				{
					continue;
				}
				if (joystick.GetMatchLevel(previous) < requiredLevel)
				{
					continue;
				}
				joystick.CopyStateFrom(previous);
				slotRegistry.RegisterDevice(joystick);
				break;
			}
		}
	}

	private void AssignUnmatchedDevices(int a, List<JoystickDevice> b, DeviceRegistry.AssignmentMode o)
	{
		for (int i = 0; i < a; i++)
		{
			JoystickDevice joystick = b[i];
			if (joystick == null || joystick.inputManagerId >= 0)
			{
				continue;
			}
			DeviceRegistry.DeviceEntry match = null;
			// Registry records are skipped if their rewired id is taken or if they never had an
			// input manager id.
			foreach (DeviceRegistry.DeviceEntry item in slotRegistry.FilterRecords(joystick, o))
			{
				if (ContainsRewiredId(b, item.RewiredId))
				{
					continue;
				}
				if (item.LastInputManagerId < 0)
				{
					continue;
				}
				match = item;
				break;
			}
			if (match == null)
			{
				continue;
			}
			int inputManagerId = match.LastInputManagerId;
			// If the remembered id is already in use, the lowest free id is taken instead and
			// written back to the record. For example, a remembered id of 1 that is taken, with
			// ids {0, 1} in use, becomes 2.
			if (!IsInputManagerIdFree(b, inputManagerId))
			{
				inputManagerId = GetNextInputManagerId(b);
				match.LastInputManagerId = inputManagerId;
			}
			joystick.inputManagerId = inputManagerId;
			joystick.rewiredId = match.RewiredId;
			slotRegistry.RegisterDevice(joystick);
		}
	}

	private void PollPendingRefresh()
	{
		if (deviceListChanged)
		{
			ClearPendingRefresh();
		}
		// The gate's value is read only after it has been started and reports ready.
		if (deviceListGate.IsStarted && deviceListGate.IsReady())
		{
			RefreshIfChanged(deviceListGate.Value);
		}
	}

	private void ClearPendingRefresh()
	{
		deviceListChanged = false;
		if (!deviceListGate.IsStarted)
		{
			deviceListGate.Start();
		}
	}

	private void RefreshIfChanged(List<JoystickDeviceEntry> a)
	{
		if (HasDeviceChanges(JoystickDeviceEntry.CollectDevices(a)))
		{
			RebuildJoystickEntries(a);
		}
	}

	/// <summary>
	/// Returns true if any device GUID is missing from joystickEntries, or if any entry is missing
	/// from the devices. A swap with an equal count still counts as a change.
	/// </summary>
	private bool HasDeviceChanges(IList<DeviceInstance> a)
	{
		object obj = syncLock;
		Monitor.Enter(obj);
		try
		{
			int count = a.Count;
			for (int i = 0; i < count; i++)
			{
				if (a[i] != null && !HasJoystickWithGuid(a[i].InstanceGuid))
				{
					return true;
				}
			}
			int count2 = joystickEntries.Count;
			for (int num = 0; num < count2; num++)
			{
				if (joystickEntries[num] != null && !ContainsDeviceGuid(a, joystickEntries[num].instanceGuid))
				{
					return true;
				}
			}
			return false;
		}
		finally
		{
			Monitor.Exit(obj);
		}
	}

	/// <summary>
	/// Taking syncLock again while HasDeviceChanges holds it does not block, because Monitor locks
	/// are reentrant.
	/// </summary>
	private bool HasJoystickWithGuid(Guid a)
	{
		object obj = syncLock;
		Monitor.Enter(obj);
		try
		{
			int count = joystickEntries.Count;
			for (int i = 0; i < count; i++)
			{
				if (joystickEntries[i] != null && joystickEntries[i].instanceGuid == a)
				{
					return true;
				}
			}
		}
		finally
		{
			Monitor.Exit(obj);
		}
		return false;
	}

	private bool ContainsDeviceGuid(IList<DeviceInstance> a, Guid b)
	{
		int count = a.Count;
		for (int i = 0; i < count; i++)
		{
			if (a[i] != null && a[i].InstanceGuid == b)
			{
				return true;
			}
		}
		return false;
	}
}
