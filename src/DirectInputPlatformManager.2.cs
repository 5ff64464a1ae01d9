/*
 * Keeps the list of attached DirectInput joysticks in step with what a device scan reports.
 * ProcessPendingRefresh starts the scan job and hands a finished result to RefreshIfChanged, which
 * rebuilds the list only when the set of instance guids differs. RefreshJoysticks gives each entry
 * an input manager id and a rewired id, reusing earlier ones where it can, then raises connect and
 * disconnect events by comparing guids and swaps the new list in. The devices list and
 * connectedDeviceCount are shared with UpdateJoysticks and HasDeviceChanges, and are read and
 * replaced under syncLock.
 */
using Rewired;
using System;
using System.Collections.Generic;
using System.Globalization;

internal partial class DirectInputPlatformManager : PlatformInputManager, IControllerInput
{
	private void RefreshJoysticks(List<JoystickEntry> entries)
	{
		int i, count;
		List<ControllerConnectionArgs> list = new List<ControllerConnectionArgs>();
		// Reset so each refresh counts from zero the entries with useFallbackName set; the total
		// goes to deviceChangeTracker.
		newDeviceCount = 0;
		for (i = 0, count = ((entries != null) ? entries.Count : 0); i < count; i++)
		{
			// Skipped entries are absent from the new list, so a device that was listed before
			// gets a disconnect event below.
			if (entries[i] == null || !entries[i].IsComplete)
			{
				continue;
			}
			// An entry whose InitializeState throws is left out rather than aborting the whole
			// refresh.
			try
			{
				ControllerConnectionArgs joystick = entries[i].joystick;
				joystick.InitializeState();
				if (joystick.useFallbackName)
				{
					newDeviceCount++;
				}
				list.Add(joystick);
			}
			catch (Exception)
			{
			}
		}
		deviceChangeTracker.SetLastStateCount(newDeviceCount);
		List<ControllerConnectionArgs> currentDeviceList;
		// Id assignment, events and the swap happen under one lock so UpdateJoysticks never walks
		// a half-built list.
		lock (syncLock)
		{
			currentDeviceList = devices;
			int previousCount = connectedDeviceCount;
			int newCount = list.Count;
			// AssignSlots leaves list sorted by sequence, so the info events below fire in that
			// order.
			AssignSlots(previousCount, newCount, currentDeviceList, list);
			for (i = 0; i < newCount; i++)
			{
				if (_UpdateControllerInfoEvent != null)
				{
					_UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs((Rewired.Interfaces.IInputManagerJoystickPublic)list[i]));
				}
			}
			// The first call raises disconnected for old devices whose guid is missing from the
			// new list; the second raises connected for new ones missing from the old. Example:
			// old {A,B}, new {B,C} gives A disconnected, C connected, and nothing for B.
			MergeJoysticks(currentDeviceList, list, false);
			MergeJoysticks(list, currentDeviceList, true);
			DisposeMissingJoysticks(list, currentDeviceList);
			devices = list;
			// Kept equal to devices.Count so loops bounded by it stay in range.
			connectedDeviceCount = list.Count;
		}
	}

	/// <summary>
	/// updateError stays empty when either argument is null, no template guid is found or the
	/// catalog returns nothing.
	/// </summary>
	private void ResolveDeviceName(ControllerConnectionArgs preExisting, DeviceDescriptor device, out string updateError)
	{
		updateError = string.Empty;
		if (preExisting == null || device == null)
		{
			return;
		}
		string controllerTemplateGuidFromIdentificationString = DeviceChangeConverter.GetControllerTemplateGuidFromIdentificationString(device.controllerGuidString);
		if (string.IsNullOrEmpty(controllerTemplateGuidFromIdentificationString))
		{
			return;
		}
		try
		{
			// Invariant-culture lowercasing keeps the lookup key independent of the current
			// culture.
			DeviceCapabilities2 hardwareJoystickMap = CapabilityCatalog.Create(controllerTemplateGuidFromIdentificationString.ToLower(CultureInfo.InvariantCulture));
			if (hardwareJoystickMap == null)
			{
				return;
			}
			// Both flags are set before the map is initialized, which reads fallbackDisplayName.
			preExisting.useFallbackName = hardwareJoystickMap.isGamepad;
			preExisting.fallbackDisplayName = hardwareJoystickMap.isSixAxisCompatible;
			updateError = DirectInputHardwareController.InitializeHardwareJoystickMap(hardwareJoystickMap, preExisting.hashSeed, preExisting.deviceName, preExisting.fallbackDisplayName);
			hardwareJoystickMap.Dispose();
		}
		catch (Exception)
		{
		}
	}

	private void UpdateJoysticks()
	{
		lock (syncLock)
		{
			for (int i = 0; i < connectedDeviceCount; i++)
			{
				try
				{
					ControllerConnectionArgs device = devices[i];
					if (device == null || !device.TryOpenDevice())
					{
						continue;
					}
					// Devices that fail TryOpenDevice are skipped; Update runs only when
					// allowUpdates is false or the device has no hardware map. A throw from one
					// device does not stop the others.
					if (!allowUpdates || !device.hasHardwareMap)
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

	private IList<DeviceInstance> FetchDevices()
	{
		try
		{
			IList<DeviceInstance> list = directInput.GetDevices(ControllerLoopMode.GameControl, InputSourceKind.AttachedOnly);
			lastDeviceCount = ((list != null) ? list.Count : 0);
			return list;
		}
		catch
		{
			Logger.LogError("Error getting devices from Direct Input!");
			lastDeviceCount = 0;
			// On failure the count is zeroed and a shared empty list returned, so callers can
			// iterate without a null check.
			return Utils.EmptyObjects<DeviceInstance>.EmptyReadOnlyIListT;
		}
	}

	private void RequestDeviceRefresh()
	{
		directInput.GetDevices();
	}

	private void AssignSlots(int previousCount, int deviceCount, List<ControllerConnectionArgs> currentDeviceInfos, List<ControllerConnectionArgs> possiblyNewDevices)
	{
		if (deviceCount > 0)
		{
			// Priority order decides which device gets first pick of earlier and free ids.
			possiblyNewDevices.Sort(ControllerConnectionArgs.CompareByPriority);
		}
		if (previousCount > 0 && deviceCount > 0)
		{
			// Ids are then filled in three passes: from the previous list by identity, from the
			// assigner's records by instance guid, and finally fresh ids for anything still at -1.
			AssignControllers(deviceCount, possiblyNewDevices, previousCount, currentDeviceInfos, ControllerAssigner.AssignmentKind.ByInstanceGuid);
		}
		MapDevicesToJoysticks(deviceCount, possiblyNewDevices, ControllerAssigner.AssignmentKind.ByInstanceGuid);
		ControllerConnectionArgs directInputDeviceInfo;
		for (int i = 0; i < deviceCount; i++)
		{
			directInputDeviceInfo = possiblyNewDevices[i];
			if (directInputDeviceInfo != null && directInputDeviceInfo.inputManagerId < 0)
			{
				// Example: with ids 0 and 2 taken, this returns 1.
				directInputDeviceInfo.inputManagerId = NextFreeInputManagerId(possiblyNewDevices);
				directInputDeviceInfo.rewiredId = nextJoystickIdProvider();
				assigner.RegisterOrUpdate(directInputDeviceInfo);
			}
		}
		possiblyNewDevices.Sort(ControllerConnectionArgs.CompareBySequence);
	}

	/// <summary>
	/// Clears the id on every entry but the one at skipIndex; -1 marks an entry as unassigned for
	/// the passes in AssignSlots.
	/// </summary>
	private void ReleaseInputManagerId(List<ControllerConnectionArgs> devices, int skipIndex, int inputManagerId)
	{
		int count = devices.Count;
		for (int j = 0; j < count; j++)
		{
			if (j != skipIndex && devices[j] != null && devices[j].inputManagerId == inputManagerId)
			{
				devices[j].inputManagerId = -1;
			}
		}
	}

	private bool IsInputManagerIdUnused(List<ControllerConnectionArgs> devices, int inputManagerId)
	{
		int count = devices.Count;
		for (int i = 0; i < count; i++)
		{
			if (devices[i] != null && devices[i].inputManagerId == inputManagerId)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Returns the smallest non-negative id no entry holds, rescanning the list per candidate; it
	/// ends because at most Count ids can be taken.
	/// </summary>
	private int NextFreeInputManagerId(List<ControllerConnectionArgs> devices)
	{
		int inputManagerId = 0;
		while (true)
		{
			bool flag = false;
			int count = devices.Count;
			for (int i = 0; i < count; i++)
			{
				if (devices[i] != null && devices[i].inputManagerId == inputManagerId)
				{
					flag = true;
					break;
				}
			}
			if (!flag)
			{
				return inputManagerId;
			}
			inputManagerId++;
		}
	}

	private bool ContainsRewiredId(List<ControllerConnectionArgs> devices, int rewiredId)
	{
		if (devices == null)
		{
			return false;
		}
		for (int i = 0; i < devices.Count; i++)
		{
			if (devices[i].rewiredId == rewiredId)
			{
				return true;
			}
		}
		return false;
	}

	private void AssignControllers(int deviceCount, List<ControllerConnectionArgs> devices, int previousCount, List<ControllerConnectionArgs> previousDevices, ControllerAssigner.AssignmentKind kind)
	{
		// num is the lowest CompareIdentity score accepted: 2 for the default kind, 1 otherwise.
		int num = ((kind == default(ControllerAssigner.AssignmentKind)) ? 2 : 1);
		for (int i = 0; i < deviceCount; i++)
		{
			ControllerConnectionArgs device = devices[i];
			if (device == null || device.inputManagerId >= 0)
			{
				continue;
			}
			for (int j = 0; j < previousCount; j++)
			{
				ControllerConnectionArgs previous = previousDevices[j];
				// A previous device whose rewired id already appears in the new list is passed
				// over, so this pass does not give one rewired id to two devices.
				if (previous == null || ContainsRewiredId(devices, previous.rewiredId) || device.CompareIdentity(previous) < num)
				{
					continue;
				}
				// The loop stops after the first match, so the device keeps the IDs of that
				// previous device.
				device.CopyFrom(previous);
				assigner.RegisterOrUpdate(device);
				break;
			}
		}
	}

	private void MapDevicesToJoysticks(int deviceCount, List<ControllerConnectionArgs> devices, ControllerAssigner.AssignmentKind kind)
	{
		for (int i = 0; i < deviceCount; i++)
		{
			ControllerConnectionArgs reference = devices[i];
			if (reference == null || reference.inputManagerId >= 0)
			{
				continue;
			}
			// Takes the first record whose rewired id is unused and that has a non-negative last
			// input manager id.
			ControllerAssigner.DeviceEntry match = null;
			foreach (ControllerAssigner.DeviceEntry entry in assigner.EnumerateMatches(reference, kind))
			{
				if (!ContainsRewiredId(devices, entry.RewiredId) && entry.LastInputManagerId >= 0)
				{
					match = entry;
					break;
				}
			}
			if (match == null)
			{
				continue;
			}
			int inputManagerId = match.LastInputManagerId;
			// If that id is already held, a free one is chosen and written back to the record so
			// it follows the device.
			if (!IsInputManagerIdUnused(devices, inputManagerId))
			{
				inputManagerId = NextFreeInputManagerId(devices);
				match.LastInputManagerId = inputManagerId;
			}
			reference.inputManagerId = inputManagerId;
			reference.rewiredId = match.RewiredId;
			assigner.RegisterOrUpdate(reference);
		}
	}

	private void ProcessPendingRefresh()
	{
		if (refreshPending)
		{
			CompleteRefresh();
		}
		if (deviceRecordCache.IsRunning && deviceRecordCache.IsCompleted())
		{
			RefreshIfChanged(deviceRecordCache.Result);
		}
	}

	private void CompleteRefresh()
	{
		refreshPending = false;
		// A refresh requested while the job runs is cleared, not queued.
		if (deviceRecordCache.IsRunning)
		{
			return;
		}
		deviceRecordCache.Start();
	}

	private void RefreshIfChanged(List<JoystickEntry> entries)
	{
		if (HasDeviceChanges(JoystickEntry.ExtractDeviceInstances(entries)))
		{
			RefreshJoysticks(entries);
		}
	}

	/// <summary>
	/// True when any scanned guid is missing from devices or any device guid is missing from the
	/// scan; order and duplicates do not count as changes.
	/// </summary>
	private bool HasDeviceChanges(IList<DeviceInstance> deviceInfos)
	{
		lock (syncLock)
		{
			for (int count = deviceInfos.Count, i = 0; i < count; i++)
			{
				// ContainsDeviceGuid takes syncLock again; C# lock is reentrant on the same
				// thread.
				if (deviceInfos[i] != null && !ContainsDeviceGuid(deviceInfos[i].InstanceGuid))
				{
					return true;
				}
			}
			for (int j = devices.Count, k = 0; k < j; k++)
			{
				if (devices[k] != null && !ContainsGuid(deviceInfos, devices[k].instanceGuid))
				{
					return true;
				}
			}
		}
		return false;
	}

	private bool ContainsDeviceGuid(Guid guid)
	{
		lock (syncLock)
		{
			int count = devices.Count;
			for (int i = 0; i < count; i++)
			{
				if (devices[i] != null && devices[i].instanceGuid == guid)
				{
					return true;
				}
			}
		}
		return false;
	}

	private bool ContainsGuid(IList<DeviceInstance> deviceInfos, Guid guid)
	{
		int count = deviceInfos.Count;
		for (int i = 0; i < count; i++)
		{
			if (deviceInfos[i] != null && deviceInfos[i].InstanceGuid == guid)
			{
				return true;
			}
		}
		return false;
	}

	private void MergeJoysticks(List<ControllerConnectionArgs> source, List<ControllerConnectionArgs> other, bool connected)
	{
		if (source == null)
		{
			return;
		}
		int count = source.Count;
		// A null other has no entries, so every non-null source device raises an event.
		int otherCount = ((other != null) ? other.Count : 0);
		for (int i = 0; i < count; i++)
		{
			ControllerConnectionArgs device = source[i];
			if (device == null)
			{
				continue;
			}
			bool found = false;
			for (int j = 0; j < otherCount; j++)
			{
				ControllerConnectionArgs candidate = other[j];
				if (candidate != null && device.instanceGuid == candidate.instanceGuid)
				{
					found = true;
					break;
				}
			}
			if (!found)
			{
				RaiseConnectionEvent(device, connected);
			}
		}
	}
}
