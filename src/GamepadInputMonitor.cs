/*
 * Moves gamepad data between a polling thread, an output thread and the caller's thread, and keeps
 * a list of rumble subscriptions, one per connected HID device. The polling thread fills a back
 * queue with pooled snapshots under inputLock, and DispatchSnapshots swaps the queues and hands
 * each snapshot to its matching subscription. State changes flow the other way: subscriptions
 * enqueue them under outputLock, and the output thread swaps and applies them. Connect and
 * disconnect events only set a flag, and the device list is rebuilt when RefreshIfPending is
 * called.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Classes.Utility;

internal partial class GamepadInputMonitor : IDisposable
{
	private readonly List<HidDevice> tempDeviceList;

	private readonly Func<int> getNextDeviceId;

	private readonly SpinLock inputLock;

	private readonly SpinLock outputLock;

	private RingBuffer<ControllerSnapshot> snapshotQueue;

	private RingBuffer<PendingStateChange> stateChangeQueue;

	private bool inputAllowed;

	private readonly ThreadSafeObjectPool<ControllerSnapshot> snapshotPool;

	private readonly ThreadSafeObjectPool<PendingStateChange> stateChangePool;

	private RingBuffer<ControllerSnapshot> snapshotBackQueue;

	private RingBuffer<PendingStateChange> stateChangeBackQueue;

	private bool refreshPending;

	private Action<HidDevice, DeviceState> stateChangeHandler;

	private bool disposed;

	private static Guid[] xInputGuids;

	private static string[] xInputDeviceNames;

	private static string[] xInputDeviceNamePatterns;

	public event Action ControllersChanged;

	public GamepadInputMonitor(Func<int> w)
	{
		inputLock = new SpinLock();
		outputLock = new SpinLock();
		getNextDeviceId = w;
		stateChangeHandler = QueueStateChange;
		// publicSubscriptions is the copy exposed read-only, and it is rebuilt wholesale at the
		// end of each refresh.
		publicSubscriptions = new List<WindowsGamepadRumble>();
		subscriptions = new List<WindowsGamepadRumble>();
		readOnlySubscriptions = new System.Collections.ObjectModel.ReadOnlyCollection<WindowsGamepadRumble>(publicSubscriptions);
		tempDeviceList = new List<HidDevice>();
		inputAllowed = ReInput.IsInputAllowed(ControllerType.Joystick);
		// Snapshot pool and queue capacity scale with the polling rate; with an UpdateFrequency of
		// 60, 0.5 * 60 * 32 = 960, plus 1 gives 961.
		int num = (int)(0.5f * ThreadLoop.UpdateFrequency * 32f) + 1;
		snapshotPool = new ThreadSafeObjectPool<ControllerSnapshot>(num, () => new ControllerSnapshot(), null);
		stateChangePool = new ThreadSafeObjectPool<PendingStateChange>(128, () => new PendingStateChange(), null);
		snapshotQueue = new RingBuffer<ControllerSnapshot>(num);
		stateChangeQueue = new RingBuffer<PendingStateChange>(128);
		snapshotBackQueue = new RingBuffer<ControllerSnapshot>(num);
		stateChangeBackQueue = new RingBuffer<PendingStateChange>(128);
		// Handlers are attached and HidDevice initialized before the first RefreshDevices, so the
		// initial subscriptions exist when the constructor returns.
		HidDevice.DeviceConnected += OnDeviceConnected;
		HidDevice.DeviceDisconnected += OnDeviceDisconnected;
		ThreadLoop.PollingThread.ThreadUpdateEvent += PollDevices;
		ThreadLoop.OutputThread.ThreadUpdateEvent += ProcessStateChanges;
		ReInput.ApplicationFocusChangedEvent += OnApplicationFocusChanged;
		ReInput.ApplicationPauseChangedEvent += OnApplicationPauseChanged;
		HidDevice.Initialize();
		RefreshDevices();
	}

	public void RefreshIfPending()
	{
		// The flag is read and cleared under the lock, but RefreshDevices is called after release
		// because it takes inputLock itself.
		bool flag = false;
		using (inputLock.Lock())
		{
			if (refreshPending)
			{
				refreshPending = false;
				flag = true;
			}
		}
		if (flag)
		{
			RefreshDevices();
		}
	}

	public void DispatchSnapshots()
	{
		using (inputLock.Lock())
		{
			// After the swap the poller writes into the emptied buffer, so draining snapshotQueue
			// here needs no lock.
			MiscTools.Swap(ref snapshotQueue, ref snapshotBackQueue);
		}
		while (snapshotQueue.Count > 0)
		{
			ControllerSnapshot snapshot = snapshotQueue.Dequeue();
			// Snapshots whose device was dropped by a refresh in the meantime find no subscription
			// and are only returned to the pool.
			int num = IndexOf(publicSubscriptions, snapshot.Controller);
			if (num >= 0)
			{
				publicSubscriptions[num].UpdateButtonStates(snapshot.State, snapshot.Timestamp);
			}
			snapshot.Return();
		}
	}

	private void QueueStateChange(HidDevice w, DeviceState x)
	{
		// While input is not allowed, state changes are discarded rather than queued.
		if (!inputAllowed)
		{
			return;
		}
		using (outputLock.Lock())
		{
			PendingStateChange stateChange = stateChangePool.Get();
			stateChange.Controller = w;
			stateChange.State = x;
			stateChangeQueue.Enqueue(stateChange);
		}
	}

	public IList<WindowsGamepadRumble> GetSubscriptions()
	{
		return readOnlySubscriptions;
	}

	private void RefreshDevices()
	{
		bool flag = false;
		List<HidDevice> list = tempDeviceList;
		using (inputLock.Lock())
		{
			HidDevice.FillHidDevices(list);
			// First pass disposes and releases subscriptions whose device no longer appears in the
			// fresh enumeration.
			for (int num = subscriptions.Count - 1; num >= 0; num--)
			{
				if (!Contains(list, subscriptions[num].Gamepad))
				{
					subscriptions[num].Gamepad.Release();
					subscriptions[num].Dispose();
					subscriptions.RemoveAt(num);
					flag = true;
				}
			}
			// Second pass drops null entries; for already known devices it releases the newly
			// enumerated handle and substitutes the subscription's own, so later comparisons
			// match; unknown devices get a new subscription and id.
			for (int i = list.Count - 1; i >= 0; i--)
			{
				HidDevice device = list[i];
				if (device == null)
				{
					list.RemoveAt(i);
					continue;
				}
				int num = IndexOf(subscriptions, device);
				if (num >= 0)
				{
					list[i].Release();
					list[i] = subscriptions[num].Gamepad;
				}
				else
				{
					subscriptions.Add(new WindowsGamepadRumble(device, getNextDeviceId(), stateChangeHandler));
					flag = true;
				}
			}
			// Moving each match to the front while walking the list backwards leaves subscriptions
			// in enumeration order: for list [A,B,C], C moves first, then B, then A, giving
			// [A,B,C].
			for (int j = list.Count - 1; j >= 0; j--)
			{
				HidDevice device2 = list[j];
				int num = IndexOf(subscriptions, device2);
				if (num >= 0)
				{
					WindowsGamepadRumble item = subscriptions[num];
					subscriptions.RemoveAt(num);
					subscriptions.Insert(0, item);
				}
			}
			publicSubscriptions.Clear();
			for (int k = 0; k < subscriptions.Count; k++)
			{
				publicSubscriptions.Add(subscriptions[k]);
			}
		}
		list.Clear();
		// ControllersChanged is raised outside the lock and only when a subscription was added or
		// removed.
		if (flag)
		{
			Action controllersChanged = ControllersChanged;
			if (controllersChanged != null)
			{
				controllersChanged();
			}
		}
	}

	private void OnApplicationFocusChanged(bool w)
	{
		// Focus and pause both recompute permission the same way; when input becomes disallowed,
		// queued snapshots are dropped.
		inputAllowed = ReInput.IsInputAllowed(ControllerType.Joystick);
		if (!inputAllowed)
		{
			using (inputLock.Lock())
			{
				snapshotQueue.Clear();
			}
		}
	}

	private void OnApplicationPauseChanged(bool w)
	{
		inputAllowed = ReInput.IsInputAllowed(ControllerType.Joystick);
		if (!inputAllowed)
		{
			using (inputLock.Lock())
			{
				snapshotQueue.Clear();
			}
		}
	}

	private void PollDevices()
	{
		// PollDevices runs on the polling thread and enqueues one snapshot per subscription each
		// tick, stamped with ReInput.realTime.
		if (disposed)
		{
			return;
		}
		if (!inputAllowed)
		{
			return;
		}
		using (inputLock.Lock())
		{
			for (int i = 0; i < subscriptions.Count; i++)
			{
				ControllerSnapshot snapshot = snapshotPool.Get();
				snapshot.Controller = subscriptions[i].Gamepad;
				snapshot.State = snapshot.Controller.GetCapabilities();
				snapshot.Timestamp = ReInput.realTime;
				snapshotBackQueue.Enqueue(snapshot);
			}
		}
	}

	private void ProcessStateChanges()
	{
		if (disposed)
		{
			return;
		}
		using (outputLock.Lock())
		{
			MiscTools.Swap(ref stateChangeQueue, ref stateChangeBackQueue);
		}
		while (stateChangeBackQueue.Count > 0)
		{
			PendingStateChange stateChange = stateChangeBackQueue.Dequeue();
			// A failing assignment is swallowed so the rest of the batch is still applied and
			// every item still goes back to the pool.
			try
			{
				stateChange.Controller.DeviceDescriptor = stateChange.State;
			}
			catch
			{
			}
			stateChange.Return();
		}
	}

	private void OnDeviceConnected(HidDevice w)
	{
		// The event's handle is released at once; the device is re-enumerated later by
		// RefreshDevices.
		w.Release();
		if (disposed)
		{
			return;
		}
		using (inputLock.Lock())
		{
			refreshPending = true;
		}
	}

	private void OnDeviceDisconnected(HidDevice w)
	{
		w.Release();
		if (disposed)
		{
			return;
		}
		using (inputLock.Lock())
		{
			refreshPending = true;
		}
	}

	public void Dispose()
	{
		Dispose12(true);
		GC.SuppressFinalize(this);
	}

	~GamepadInputMonitor()
	{
		Dispose12(false);
	}

	/// <summary>
	/// Only the explicit Dispose path detaches handlers, disposes subscriptions and shuts HidDevice
	/// down; the finalizer path only marks the object disposed.
	/// </summary>
	protected virtual void Dispose12(bool w)
	{
		if (disposed)
		{
			return;
		}
		if (w)
		{
			ReInput.ApplicationFocusChangedEvent -= OnApplicationFocusChanged;
			ReInput.ApplicationPauseChangedEvent -= OnApplicationPauseChanged;
			HidDevice.DeviceConnected -= OnDeviceConnected;
			HidDevice.DeviceDisconnected -= OnDeviceDisconnected;
			ThreadLoop.PollingThread.ThreadUpdateEvent -= PollDevices;
			ThreadLoop.OutputThread.ThreadUpdateEvent -= ProcessStateChanges;
			using (inputLock.Lock())
			{
				for (int i = 0; i < subscriptions.Count; i++)
				{
					try
					{
						subscriptions[i].Dispose();
						subscriptions[i].Gamepad.Release();
					}
					catch
					{
					}
				}
				subscriptions.Clear();
				publicSubscriptions.Clear();
			}
			try
			{
				HidDevice.Shutdown();
			}
			catch
			{
			}
		}
		disposed = true;
	}

	private static bool Contains(IList<WindowsGamepadRumble> w, HidDevice x)
	{
		return IndexOf(w, x) >= 0;
	}

	private static bool Contains(IList<HidDevice> w, HidDevice x)
	{
		return IndexOf(w, x) >= 0;
	}

	private static int IndexOf(IList<WindowsGamepadRumble> w, HidDevice x)
	{
		// A null list or null device yields -1, so Contains returns false for them.
		if (w == null || x == null)
		{
			return -1;
		}
		for (int i = 0; i < w.Count; i++)
		{
			if (w[i] != null && w[i].Gamepad == x)
			{
				return i;
			}
		}
		return -1;
	}

	private static int IndexOf(IList<HidDevice> w, HidDevice x)
	{
		if (w == null || x == null)
		{
			return -1;
		}
		for (int i = 0; i < w.Count; i++)
		{
			if (!(w[i] == null) && w[i] == x)
			{
				return i;
			}
		}
		return -1;
	}

	static GamepadInputMonitor()
	{
		xInputGuids = new Guid[1] { new Guid("02e0045e-0000-0000-0000-504944564944") };
		xInputDeviceNames = new string[1] { "Xbox Bluetooth Gamepad" };
		xInputDeviceNamePatterns = new string[1] { "Xbox Wireless Controller.*" };
	}

	/// <summary>
	/// True on an exact or pattern name match, ignoring case; otherwise the path is split on '#',
	/// and needs at least two parts and a part containing "pid_" and "vid_" with "ig_" at or after
	/// "vid_". For "vid_1&amp;pid_2&amp;ig_3", vid_ is at 0 and ig_ at 12, so it returns true.
	/// </summary>
	public static bool IsXInputDevice(string w, string x, ushort y, ushort z)
	{
		if (string.IsNullOrEmpty(w))
		{
			return false;
		}
		if (!string.IsNullOrEmpty(x))
		{
			for (int i = 0; i < xInputDeviceNames.Length; i++)
			{
				if (x.Equals(xInputDeviceNames[i], StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			for (int j = 0; j < xInputDeviceNamePatterns.Length; j++)
			{
				if (System.Text.RegularExpressions.Regex.IsMatch(x, xInputDeviceNamePatterns[j], System.Text.RegularExpressions.RegexOptions.IgnoreCase))
				{
					return true;
				}
			}
		}
		string[] array = w.Split('#');
		if (array.Length < 2)
		{
			return false;
		}
		for (int k = 0; k < array.Length; k++)
		{
			string text = array[k].ToLower();
			if (!text.Contains("pid_"))
			{
				continue;
			}
			int num = text.IndexOf("vid_");
			if (num >= 0)
			{
				int num2 = text.IndexOf("ig_");
				if (num2 >= num)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Pooled items go back to their pool through Return or Dispose; an item with no pool set is
	/// simply not returned.
	/// </summary>
	private abstract class PooledObjectBase : IDisposable, IPoolableObject, IPoolableObject_Internal
	{
		private IObjectPool pool;

		IObjectPool IPoolableObject_Internal.pool
		{
			get
			{
				return pool;
			}
			set
			{
				pool = value;
			}
		}

		void IPoolableObject_Internal.Clear()
		{
			Clear();
		}

		void IDisposable.Dispose()
		{
			Return();
		}

		public void Return()
		{
			IObjectPool pool = ((IPoolableObject_Internal)this).pool;
			if (pool != null)
			{
				pool.Return(this);
			}
		}

		protected abstract void Clear();
	}

	/// <summary>
	/// One polled reading: the device, the value from GetCapabilities and the time it was taken.
	/// </summary>
	private class ControllerSnapshot : PooledObjectBase
	{
		public HidDevice Controller;

		public DeviceSignature State;

		public double Timestamp;

		protected override void Clear()
		{
			Controller = null;
			State = default(DeviceSignature);
			Timestamp = 0.0;
		}
	}

	/// <summary>
	/// One queued assignment of a DeviceState to a device's DeviceDescriptor, applied on the output
	/// thread.
	/// </summary>
	private sealed class PendingStateChange : PooledObjectBase
	{
		public HidDevice Controller;

		public DeviceState State;

		protected override void Clear()
		{
			Controller = null;
			State = default(DeviceState);
		}
	}
}
