/*
 * Tracks attached DirectInput game controllers and reconciles each new scan with the previously
 * known set. ProcessPendingRefresh starts a device-info job when a refresh is pending; when the
 * job finishes, RefreshDevices compares instance GUIDs with the stored joysticks. Only if they
 * differ does NotifyJoystickUpdates initialize the new joysticks, assign ids from connection
 * history, raise connect and disconnect events and swap in the new list. UpdateJoysticks polls the
 * stored joysticks. The joysticks list and joystickCount are shared state guarded by syncLock and
 * are replaced together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Interfaces;
using Rewired.Utils.Platforms.Windows;
using Rewired.Internal;
using Rewired.Interfaces;
using Rewired.Data;
using Rewired.Data.Mapping;
#pragma warning disable 0219

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IDirectInputSource {

	void NotifyJoystickUpdates(List<JoystickInputManager.DeviceInfoEntry> entries)
	{
		// changeCount ends up as the number of initialized joysticks whose useAltName is set; when
		// it is zero, refreshDeferred is reset.
		this.changeCount = 0;
		int num = (entries != null) ? entries.Count : 0;
		int i = 0;
		List<JoystickInputManager.Joystick> list = new List<JoystickInputManager.Joystick>();
		while (i < num)
		{
			// Null or incomplete entries are skipped, and a joystick whose Initialize2 throws is
			// left out of the new list without stopping the rest.
			if (entries[i] != null && entries[i].IsComplete)
			{
				try
				{
					JoystickInputManager.Joystick joystick = entries[i].Joystick;
					joystick.Initialize2();
					if (joystick.useAltName)
					{
						this.changeCount++;
					}
					list.Add(joystick);
				}
				catch (Exception)
				{
				}
			}
			i++;
		}
		if (this.changeCount == 0)
		{
			this.refreshDeferred.Reset();
		}
		this.scanGate.SetLastState(this.changeCount);
		object lockObject = this.syncLock;
		lock (lockObject)
		{
			List<JoystickInputManager.Joystick> previous = this.joysticks;
			int previousCount = this.joystickCount;
			int count = list.Count;
			// Ids are assigned before any event is raised, so subscribers see the final ids and
			// the list already sorted by primary key.
			this.AssignRewiredIds(previousCount, count, previous, list);
			int num2 = 0;
			while (num2 < count)
			{
				if (this._UpdateControllerInfoEvent != null)
				{
					this._UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs(list[num2]));
				}
				num2++;
			}
			// The first call raises disconnected for previous joysticks whose GUID is absent from
			// the new list; the second raises connected for new ones absent from previous.
			// Example: previous {A,B} and new {B,C} give A disconnected and C connected.
			this.MergeJoysticks(previous, list, false);
			this.MergeJoysticks(list, previous, true);
			SyncJoystickList(list, previous);
			// The list and its count are replaced inside the same lock, so UpdateJoysticks never
			// sees one without the other.
			this.joysticks = list;
			this.joystickCount = list.Count;
		}
	}

	void ResolveControllerName(JoystickInputManager.Joystick joystick, DeviceDescriptor descriptor, out string name)
	{
		// name stays empty if an argument is null, no device path is found, the device cannot be
		// opened or any step throws.
		name = string.Empty;
		if (joystick == null || descriptor == null)
		{
			return;
		}
		string text = DevicePathLookup.GetDevicePath(descriptor.DeviceId);
		if (string.IsNullOrEmpty(text))
		{
			return;
		}
		try
		{
			// The path is lowercased with the invariant culture before the device is opened.
			HidDevice hidDevice = RawInputApi.OpenDevice(text.ToLower(System.Globalization.CultureInfo.InvariantCulture));
			if (hidDevice == null)
			{
				return;
			}
			joystick.useAltName = hidDevice.UseAltName;
			joystick.productInfo = hidDevice.ProductInfo;
			name = ControllerNaming.BuildName(hidDevice, joystick.hashSalt, joystick.baseName, joystick.productInfo);
			hidDevice.Dispose();
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Called to poll for updates on devices for all controllers.
	/// </summary>
	void UpdateJoysticks()
	{
		object lockObject = this.syncLock;
		lock (lockObject)
		{
			// Each joystick is handled in its own try block, so an exception from one does not
			// stop the others being updated.
			for (int i = 0; i < this.joystickCount; i++)
			{
				try
				{
					JoystickInputManager.Joystick joystick = this.joysticks[i];
					if (joystick != null)
					{
						// A joystick whose source cannot be initialized is skipped for this poll.
						if (!joystick.TryInitializeSource())
						{
							continue;
						}
						// When skipInactive is set, calibrated joysticks are not updated.
						if (this.skipInactive && joystick.isCalibrated)
						{
							continue;
						}
						joystick.Update();
					}
				}
				catch
				{
				}
			}
		}
	}

	/// <summary>
	/// Called to enumerate devices.
	/// </summary>
	/// <returns>The devices.</returns>
	IList<DeviceInstance> GetDirectInputDevices()
	{
		try
		{
			return this.directInput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly);
		}
		catch
		{
			Logger.LogError("Error getting devices from Direct Input!");
		}
		// On failure the error is logged and an empty list is returned, so callers see no devices
		// rather than an exception.
		return new List<DeviceInstance>();
	}

	/// <summary>
	/// Refreshes the connected device list.
	/// </summary>
	void RefreshDirectInputDevices()
	{
		this.directInput.GetDevices();
	}

	void AssignRewiredIds(int previousCount, int count, List<JoystickInputManager.Joystick> previous, List<JoystickInputManager.Joystick> current)
	{
		if (count > 0)
		{
			// Sorting by the secondary key first fixes the order in which joysticks claim matches
			// in the steps below.
			current.Sort(new Comparison<JoystickInputManager.Joystick>(JoystickInputManager.Joystick.CompareBySecondaryKey));
		}
		// Matching against the previous list happens only when both lists have entries; GUID
		// matching runs before the looser type-identifier pass.
		bool flag = previousCount > 0 && count > 0;
		if (flag)
		{
			this.AssignUnmappedJoysticks(count, current, previousCount, previous, JoystickInputManager.ConnectionHistory.RecordMatchMode.ByInstanceGuid);
			this.AssignUnmappedJoysticks(count, current, previousCount, previous, JoystickInputManager.ConnectionHistory.RecordMatchMode.ByTypeIdentifier);
		}
		// Joysticks still without an id then try the connection history, again by GUID before type
		// identifier.
		this.AssignInputManagerIds(count, current, JoystickInputManager.ConnectionHistory.RecordMatchMode.ByInstanceGuid);
		this.AssignInputManagerIds(count, current, JoystickInputManager.ConnectionHistory.RecordMatchMode.ByTypeIdentifier);
		int j = 0;
		while (j < count)
		{
			JoystickInputManager.Joystick joystick = current[j];
			// Any joystick left unmatched gets the lowest free inputManagerId and a fresh
			// rewiredId, and its history record is updated.
			if (joystick != null && joystick.inputManagerId < 0)
			{
				joystick.inputManagerId = this.NextFreeInputManagerId(current);
				joystick.rewiredId = this.newJoystickIdProvider();
				this.connectionState.UpdateRecord(joystick);
			}
			j++;
		}
		current.Sort(new Comparison<JoystickInputManager.Joystick>(JoystickInputManager.Joystick.CompareByPrimaryKey));
	}

	void ClearInputManagerIds(List<JoystickInputManager.Joystick> list, int skipIndex, int inputManagerId)
	{
		int count = list.Count;
		int i = 0;
		while (i < count)
		{
			// Every other entry holding inputManagerId is reset to -1; the entry at skipIndex
			// keeps it.
			if (i != skipIndex && list[i] != null)
			{
				if (list[i].inputManagerId == inputManagerId)
				{
					list[i].inputManagerId = -1;
				}
			}
			i++;
		}
	}

	bool IsInputManagerIdFree(List<JoystickInputManager.Joystick> list, int inputManagerId)
	{
		int count = list.Count;
		int i = 0;
		while (i < count)
		{
			if (list[i] != null && list[i].inputManagerId == inputManagerId)
			{
				return false;
			}
			i++;
		}
		return true;
	}

	int NextFreeInputManagerId(List<JoystickInputManager.Joystick> list)
	{
		// Returns the lowest non-negative id no entry uses, rescanning the list for each
		// candidate. Example: ids {0,1,3} give 2.
		int id = 0;
		while (true)
		{
			bool used = false;
			int count = list.Count;
			int i = 0;
			while (i < count)
			{
				if (list[i] != null && list[i].inputManagerId == id)
				{
					used = true;
					break;
				}
				i++;
			}
			if (!used)
			{
				return id;
			}
			id++;
		}
	}

	bool ContainsRewiredId(List<JoystickInputManager.Joystick> list, int rewiredId)
	{
		// A null list holds no ids, so false is returned.
		if (list == null)
		{
			return false;
		}
		int i = 0;
		while (i < list.Count)
		{
			if (list[i].rewiredId == rewiredId)
			{
				return true;
			}
			i++;
		}
		return false;
	}

	void AssignUnmappedJoysticks(int count, List<JoystickInputManager.Joystick> current, int previousCount, List<JoystickInputManager.Joystick> previous, JoystickInputManager.ConnectionHistory.RecordMatchMode mode)
	{
		// A GUID pass needs a CompareWith score of at least 2; the type-identifier pass accepts 1.
		int num = (mode == JoystickInputManager.ConnectionHistory.RecordMatchMode.ByInstanceGuid) ? 2 : 1;
		int i = 0;
		while (i < count)
		{
			JoystickInputManager.Joystick joystick = current[i];
			if (joystick != null && joystick.inputManagerId < 0)
			{
				int num2 = 0;
				while (num2 < previousCount)
				{
					JoystickInputManager.Joystick joystick2 = previous[num2];
					// A previous joystick can be copied from only if its rewiredId is not already
					// used in the current list.
					if (joystick2 != null && !this.ContainsRewiredId(current, joystick2.rewiredId) && joystick.CompareWith(joystick2) >= num)
					{
						joystick.CopyFrom(joystick2);
						this.connectionState.UpdateRecord(joystick);
					}
					num2++;
				}
			}
			i++;
		}
	}

	void AssignInputManagerIds(int count, List<JoystickInputManager.Joystick> list, JoystickInputManager.ConnectionHistory.RecordMatchMode mode)
	{
		for (int i = 0; i < count; i++)
		{
			JoystickInputManager.Joystick joystick = list[i];
			if (joystick != null)
			{
				if (joystick.inputManagerId < 0)
				{
					JoystickInputManager.ConnectionHistory.BufferSegment record = this.connectionState.FindRecord(joystick, mode);
					if (record != null)
					{
						// A record whose rewiredId is already taken in the list is ignored, as is
						// a negative stored inputManagerId.
						if (!this.ContainsRewiredId(list, record.rewiredId2))
						{
							int num = record.inputManagerId2;
							if (num >= 0)
							{
								// If the stored id is taken, the next free id is used and written
								// back to the record. Example: stored 1 with ids {0,1} in use
								// gives 2.
								if (!this.IsInputManagerIdFree(list, num))
								{
									num = this.NextFreeInputManagerId(list);
									record.inputManagerId2 = num;
								}
								joystick.inputManagerId = num;
								joystick.rewiredId = record.rewiredId2;
								this.connectionState.UpdateRecord(joystick);
							}
						}
					}
				}
			}
		}
	}

	void ProcessPendingRefresh()
	{
		// A pending request only starts the job; its results are applied on a later call once
		// TryComplete succeeds.
		if (this.refreshPending)
		{
			this.CompleteRefresh();
		}
		if (this.deviceInfos.IsRunning && this.deviceInfos.TryComplete())
		{
			this.RefreshDevices(this.deviceInfos.Result);
		}
	}

	void CompleteRefresh()
	{
		this.refreshPending = false;
		// The flag is cleared even if a job is already running, so the request folds into that job
		// instead of starting a second one.
		if (this.deviceInfos.IsRunning)
		{
			return;
		}
		this.deviceInfos.Start();
	}

	void RefreshDevices(List<JoystickInputManager.DeviceInfoEntry> entries)
	{
		// A full update runs only when the scanned GUID set differs from the stored joysticks.
		if (this.HasDeviceChanges(JoystickInputManager.DeviceInfoEntry.GetDeviceInstances(entries)))
		{
			this.NotifyJoystickUpdates(entries);
		}
	}

	bool HasDeviceChanges(IList<DeviceInstance> devices)
	{
		object lockObject = this.syncLock;
		lock (lockObject)
		{
			int count = devices.Count;
			int i = 0;
			while (i < count)
			{
				// ContainsDeviceGuid takes syncLock again; C# Monitor locks are reentrant, so the
				// nested lock on the same thread does not block.
				if (devices[i] != null && !this.ContainsDeviceGuid(devices[i].InstanceGuid))
				{
					return true;
				}
				i++;
			}
			// Returns true on the first GUID found on one side but not the other; identical sets
			// return false.
			int count2 = this.joysticks.Count;
			int j = 0;
			while (j < count2)
			{
				if (this.joysticks[j] != null && !this.ContainsDeviceGuidIn(devices, this.joysticks[j].instanceGuid))
				{
					return true;
				}
				j++;
			}
		}
		return false;
	}

	bool ContainsDeviceGuid(Guid instanceGuid)
	{
		object lockObject = this.syncLock;
		lock (lockObject)
		{
			int count = this.joysticks.Count;
			int i = 0;
			while (i < count)
			{
				if (this.joysticks[i] != null && this.joysticks[i].instanceGuid == instanceGuid)
				{
					return true;
				}
				i++;
			}
		}
		return false;
	}

	bool ContainsDeviceGuidIn(IList<DeviceInstance> devices, Guid instanceGuid)
	{
		int count = devices.Count;
		int i = 0;
		while (i < count)
		{
			if (devices[i] != null && devices[i].InstanceGuid == instanceGuid)
			{
				return true;
			}
			i++;
		}
		return false;
	}

	void MergeJoysticks(List<JoystickInputManager.Joystick> source, List<JoystickInputManager.Joystick> other, bool connected)
	{
		if (source == null)
		{
			return;
		}
		int num = (source != null) ? source.Count : 0;
		int num2 = (other != null) ? other.Count : 0;
		int i = 0;
		while (i < num)
		{
			JoystickInputManager.Joystick joystick = source[i];
			if (joystick != null)
			{
				// flag stays true when no entry in other shares the GUID; with a null other, every
				// non-null source joystick raises an event.
				bool flag = true;
				if (other != null)
				{
					for (int j = 0; j < num2; j++)
					{
						if (other[j] != null && joystick.instanceGuid == other[j].instanceGuid)
						{
							flag = false;
							break;
						}
					}
				}
				if (flag)
				{
					this.RaiseConnectionEvent(joystick, connected);
				}
			}
			i++;
		}
	}

	/// <summary>
	/// Handles raising of device connected and device disconnected events via bridge when applicable.
	/// </summary>
	/// <param name="joystick">The bridged controller.</param>
	/// <param name="connected">If set to <c>true</c> then the device is connected, otherwise the device has been disconnected.</param>
	void RaiseConnectionEvent(JoystickInputManager.Joystick joystick, bool connected)
	{
		// Connection passes a bridged controller, disconnection passes event args; an event with
		// no subscribers is skipped.
		if (connected)
		{
			if (base._DeviceConnectedEvent != null)
			{
				base._DeviceConnectedEvent(joystick.ToBridgedController());
			}
		}
		else if (base._DeviceDisconnectedEvent != null)
		{
			base._DeviceDisconnectedEvent(joystick.ToControllerDisconnectedEventArgs());
		}
	}
}
