/*
 * Turns enumerated DirectInput gamepad records into the tracked joystick list and keeps ids stable
 * across reconnects. PollDeviceChanges starts the record source on demand and, when it reports a
 * change, calls HandleDeviceChanges. That compares instance GUIDs with deviceEntries and, only on
 * a difference, rebuilds the list in ProcessDeviceRecords. Ids are matched in four passes:
 * previous devices by instance GUID, then by type GUID, then stored records the same two ways, and
 * finally fresh ids. deviceEntries and joystickCount are shared with UpdateSlots, and every read
 * or replacement happens under syncLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rewired;
using Rewired.Config.PlatformInputConfig;
using Rewired.Data;
using Rewired.Interfaces;
using Rewired.Libraries.SharpDX.DirectInput;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

internal partial class JoystickInputManager : PlatformInputManager, IJoystickPlatform
{
	private void ProcessDeviceRecords(List<DeviceRecord> a)
	{
		// Only complete records are kept, and a record whose refresh throws is skipped, so one
		// faulty device cannot stop the rest from being listed.
		List<JoystickDevice> list = new List<JoystickDevice>();
		connectedCount = 0;
		int num = a?.Count ?? 0;
		for (int i = 0; i < num; i++)
		{
			if (a[i] == null || !a[i].IsComplete)
			{
				continue;
			}
			try
			{
				JoystickDevice item = a[i].Joystick;
				item.RefreshFromHardware();
				if (item.IsBluetoothDevice)
				{
					connectedCount++;
				}
				list.Add(item);
			}
			catch (Exception)
			{
			}
		}
		// connectedCount counts only Bluetooth devices among those kept; when none remain the
		// change gate is reset before the count is published.
		if (connectedCount == 0)
		{
			changeGate.Reset();
		}
		connectionNotifier.SetLastCounter(connectedCount);
		lock (syncLock)
		{
			List<JoystickDevice> list2 = deviceEntries;
			int r = joystickCount;
			int s = list.Count;
			// Ids are assigned before the update events and merges so that handlers and
			// notifications see the final inputManagerId and rewiredId of each device.
			AssignRewiredIds(r, s, list2, list);
			for (int t = 0; t < s; t++)
			{
				if (_UpdateControllerInfoEvent != null)
				{
					_UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs(list[t]));
				}
			}
			// The first pass reports previous devices missing from the new list with flag false,
			// and the second reports new devices missing from the previous list with flag true,
			// both matched by instance GUID.
			MergeSlots(list2, list, false);
			MergeSlots(list, list2, true);
			SyncDeviceList(list, list2);
			deviceEntries = list;
			joystickCount = list.Count;
		}
	}

	private void ApplyProfile(JoystickDevice a, DeviceCapabilities b, out string n)
	{
		// n stays empty whenever the capabilities, device key or profile are missing or a lookup
		// throws, so callers can test it for emptiness.
		n = string.Empty;
		if (a == null || b == null)
		{
			return;
		}
		string text = MessageConverter.ToDeviceKey(b.DevicePath);
		if (string.IsNullOrEmpty(text))
		{
			return;
		}
		try
		{
			ControllerProfile profile = NativeStateQuery.FindProfile(text.ToLower(CultureInfo.InvariantCulture));
			if (profile == null)
			{
				return;
			}
			a.IsBluetoothDevice = profile.IsBluetooth;
			a.BluetoothDeviceName = profile.BluetoothName;
			n = IdentityFormatter.Format(profile, a.PidVidGuid, a.ProductName, a.BluetoothDeviceName);
			profile.Dispose();
		}
		catch (Exception)
		{
		}
	}

	private void UpdateSlots()
	{
		lock (syncLock)
		{
			for (int i = 0; i < joystickCount; i++)
			{
				try
				{
					JoystickDevice device = deviceEntries[i];
					// A device is updated only when its sink starts, and while polling fallback is
					// on, XInput devices are left out of this loop.
					if (device != null && device.TryStartSink() && (!usePollingFallback || !device.IsXInputDevice))
					{
						device.Update();
					}
				}
				catch
				{
				}
			}
		}
	}

	private IList<DirectInputDevice> GetDirectInputDevices()
	{
		try
		{
			IList<DirectInputDevice> devices = directInput.GetDevices(DeviceTypeFilter.Gamepad2, DeviceEnumFlags.AttachedOnly);
			// deviceCount2 mirrors the returned list, and on failure it is set to zero alongside
			// an empty read-only list so callers can always iterate the result.
			deviceCount2 = devices?.Count ?? 0;
			return devices;
		}
		catch
		{
			Logger.LogError("Error getting devices from Direct Input!");
			deviceCount2 = 0;
			return EmptyObjects<DirectInputDevice>.EmptyReadOnlyIListT;
		}
	}

	private void RefreshDevices()
	{
		directInput.GetDevices();
	}

	private void AssignRewiredIds(int a, int b, List<JoystickDevice> n, List<JoystickDevice> o)
	{
		if (b > 0)
		{
			// Sorting by priority lets higher-priority devices claim previous and stored ids
			// first; the final sort by index restores the list order.
			o.Sort(JoystickDevice.CompareByPriority);
		}
		// Matching against the previous list only runs when both lists are non-empty, while stored
		// records are consulted even on the first enumeration.
		bool flag = a > 0 && b > 0;
		if (flag)
		{
			AssignSlots(b, o, a, n, DeltaRecordStore.AssignmentPhase.ByInstanceGuid);
			AssignSlots(b, o, a, n, DeltaRecordStore.AssignmentPhase.ByTypeGuid);
		}
		ReassignSlots(b, o, DeltaRecordStore.AssignmentPhase.ByInstanceGuid);
		ReassignSlots(b, o, DeltaRecordStore.AssignmentPhase.ByTypeGuid);
		// Any device still unmatched after all four passes gets the lowest free input manager id,
		// a new joystick id, and a stored record.
		for (int i = 0; i < b; i++)
		{
			JoystickDevice device = o[i];
			if (device != null && device.inputManagerId < 0)
			{
				device.inputManagerId = FindFreeInputManagerId(o);
				device.rewiredId = getNewJoystickId();
				deviceAssigner.UpsertRecord(device);
			}
		}
		o.Sort(JoystickDevice.CompareByIndex);
	}

	private void ClearAssignments(List<JoystickDevice> a, int b, int n)
	{
		int count = a.Count;
		for (int i = 0; i < count; i++)
		{
			if (i != b && a[i] != null && a[i].inputManagerId == n)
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

	private int FindFreeInputManagerId(List<JoystickDevice> a)
	{
		// Returns the smallest non-negative id no entry uses; with ids 0, 1 and 3 taken, 0 and 1
		// are found and 2 is returned.
		for (int i = 0; ; i++)
		{
			bool flag = false;
			int count = a.Count;
			for (int j = 0; j < count; j++)
			{
				if (a[j] != null && a[j].inputManagerId == i)
				{
					flag = true;
					break;
				}
			}
			if (!flag)
			{
				return i;
			}
		}
	}

	private bool ContainsRewiredId(List<JoystickDevice> a, int b)
	{
		if (a == null)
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

	private void AssignSlots(int a, List<JoystickDevice> b, int n, List<JoystickDevice> o, DeltaRecordStore.AssignmentPhase p)
	{
		// Instance GUID matching requires a score of at least 2 and type GUID matching at least 1,
		// so the second pass accepts looser matches.
		int num = ((p == DeltaRecordStore.AssignmentPhase.ByInstanceGuid) ? 2 : 1);
		for (int i = 0; i < a; i++)
		{
			JoystickDevice device = b[i];
			if (device == null || device.inputManagerId >= 0)
			{
				continue;
			}
			for (int j = 0; j < n; j++)
			{
				JoystickDevice device2 = o[j];
				// A previous device whose rewiredId is already held in the new list is skipped,
				// which stops two devices from sharing one joystick id.
				if (device2 != null && !ContainsRewiredId(b, device2.rewiredId) && device.MatchScore(device2) >= num)
				{
					device.CopyStateFrom(device2);
					deviceAssigner.UpsertRecord(device);
					break;
				}
			}
		}
	}

	private void ReassignSlots(int a, List<JoystickDevice> b, DeltaRecordStore.AssignmentPhase n)
	{
		for (int i = 0; i < a; i++)
		{
			JoystickDevice device = b[i];
			if (device == null || device.inputManagerId >= 0)
			{
				continue;
			}
			DeltaRecordStore.AssignmentSlot slot = deviceAssigner.FindMatch(device, n);
			if (slot == null || ContainsRewiredId(b, slot.RewiredId))
			{
				continue;
			}
			int num = slot.InputManagerId;
			if (num < 0)
			{
				continue;
			}
			// When the stored input manager id is held by another device, the lowest free id is
			// used instead and written back into the slot, while the stored rewiredId is kept.
			if (!IsInputManagerIdFree(b, num))
			{
				num = FindFreeInputManagerId(b);
				slot.InputManagerId = num;
			}
			device.inputManagerId = num;
			device.rewiredId = slot.RewiredId;
			deviceAssigner.UpsertRecord(device);
		}
	}

	private void PollDeviceChanges()
	{
		if (pendingRefresh)
		{
			ResetPendingRefresh();
		}
		if (deviceInfoList.HasValue && deviceInfoList.CheckChanged())
		{
			HandleDeviceChanges(deviceInfoList.Value);
		}
	}

	private void ResetPendingRefresh()
	{
		pendingRefresh = false;
		// The record source is started only once, and later pending refreshes just clear the flag.
		if (!deviceInfoList.HasValue)
		{
			deviceInfoList.Start();
		}
	}

	private void HandleDeviceChanges(List<DeviceRecord> a)
	{
		if (HasDeviceListChanged(DeviceRecord.SelectDeviceInstances(a)))
		{
			ProcessDeviceRecords(a);
		}
	}

	private bool HasDeviceListChanged(IList<DirectInputDevice> a)
	{
		lock (syncLock)
		{
			// The result depends only on which instance GUIDs are present: a new GUID or a missing
			// one returns true, and order does not matter.
			int count = a.Count;
			for (int i = 0; i < count; i++)
			{
				if (a[i] != null && !ContainsInstanceGuid(a[i].InstanceGuid))
				{
					return true;
				}
			}
			int count2 = deviceEntries.Count;
			for (int j = 0; j < count2; j++)
			{
				if (deviceEntries[j] != null && !ContainsGuid(a, deviceEntries[j].instanceGuid))
				{
					return true;
				}
			}
		}
		return false;
	}

	private bool ContainsInstanceGuid(Guid a)
	{
		lock (syncLock)
		{
			int count = deviceEntries.Count;
			for (int i = 0; i < count; i++)
			{
				if (deviceEntries[i] != null && deviceEntries[i].instanceGuid == a)
				{
					return true;
				}
			}
		}
		return false;
	}

	private bool ContainsGuid(IList<DirectInputDevice> a, Guid b)
	{
		int num = a.Count;
		for (int i = 0; i < num; i++)
		{
			if (a[i] != null && a[i].InstanceGuid == b)
			{
				return true;
			}
		}
		return false;
	}

	private void MergeSlots(List<JoystickDevice> a, List<JoystickDevice> b, bool n)
	{
		if (a == null)
		{
			return;
		}
		int num = a.Count;
		int num2 = b?.Count ?? 0;
		for (int i = 0; i < num; i++)
		{
			JoystickDevice device = a[i];
			if (device == null)
			{
				continue;
			}
			bool flag = false;
			for (int j = 0; j < num2; j++)
			{
				JoystickDevice device2 = b[j];
				if (device2 != null && device.instanceGuid == device2.instanceGuid)
				{
					flag = true;
					break;
				}
			}
			if (!flag)
			{
				NotifyDeviceChange(a[i], n);
			}
		}
	}
}
