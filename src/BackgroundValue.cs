/*
 * Computes one value on demand, either on a thread-pool thread or on one background thread shared
 * by every instance of the same closed generic type that asks for it, and lets the caller poll for
 * the outcome. Start sets the state to Queued and posts Compute, and Compute runs the delegate
 * under the instance lock and sets Completed. TryComplete consumes a completed result by returning
 * to Idle, while Result stays readable until the next Start or Reset. Instances on the shared
 * thread count themselves in when constructed and out when disposed or finalized, and the last one
 * out stops that thread.
 */
using System;
using System.Threading;

/// <summary>
/// Holds one value computed in the background. State moves Idle to Queued on Start, Queued to
/// Completed on Compute, and Completed back to Idle on TryComplete or Reset.
/// </summary>
internal class Gate<T> {

	/// <summary>
	/// True while work is pending or a result is waiting; it reads state without taking the lock.
	/// </summary>
	public bool IsStarted {
		get {
			return this.state == Gate<T>.ValueState.Queued || this.state == Gate<T>.ValueState.Completed;
		}
	}

	/// <summary>
	/// Returns true at most once per completed computation because it drops back to Idle. Result is
	/// not cleared, so it can still be read afterwards.
	/// </summary>
	public bool TryComplete() {
		bool result = this.state == Gate<T>.ValueState.Completed;
		if (result) {
			this.state = Gate<T>.ValueState.Idle;
		}
		return result;
	}

	public T Result {
		get {
			return this.currentValue;
		}
	}

	public Gate(bool useSharedThread, Func<T> resultDelegate) {
		this.useSharedThread = useSharedThread;
        if (resultDelegate == null) throw new System.ArgumentNullException("resultDelegate");
		this.resultDelegate = resultDelegate;
		this.computeCallback = new WaitCallback(this.Compute);
		this.syncRoot = new object();
		this.state = Gate<T>.ValueState.Idle;
		// Each shared-thread instance adds one registration, which Dispose or the finalizer
		// removes. The worker thread itself is created lazily on the first Queue.
		if (useSharedThread) Gate<T>.SharedWorkerThread.Register();
	}
	
	public bool Start() {
		lock (syncRoot) {
			// A Start while queued is refused, including while Compute is running, since state
			// stays Queued until it finishes. From Idle or Completed it restarts and discards the
			// old result.
			if (state == Gate<T>.ValueState.Queued) return false;
			currentValue = default(T);
			state = ValueState.Queued;
		}
		// The callback gets this instance as its state on the pool path and null on the shared
		// path. Compute ignores the argument either way.
		if (useSharedThread) {
			Gate<T>.SharedWorkerThread.Queue(computeCallback);
		} else {
			System.Threading.ThreadPool.QueueUserWorkItem(computeCallback, this);
		}
		return true;
	}

	/// <summary>
	/// Cancels a queued computation that has not begun, because Compute checks for Queued first. If
	/// Compute is running, this waits for the lock and then discards its result.
	/// </summary>
	public void Reset() {
		lock (syncRoot) {
			currentValue = default(T);
			state = Gate<T>.ValueState.Idle;
		}
	}
	
	/// <summary>
	/// Skips the work if Reset ran after queuing, since state is then no longer Queued. The
	/// delegate runs under the lock, so Reset and Start block until it returns.
	/// </summary>
	private void Compute(object userObject) {
		lock (syncRoot) {
			if (state != Gate<T>.ValueState.Queued) return;
			currentValue = resultDelegate.Invoke();
			state = Gate<T>.ValueState.Completed;
		}
	}

	public void Dispose() {
		Dispose(true);
		GC.SuppressFinalize(this);
	}
	
	~Gate() {
		Dispose(false);
	}
	
	protected virtual void Dispose(bool disposing) {
		// The finalizer path skips Reset and touches only the static registration count.
		if (this.disposed) return;
		if (disposing) {
			this.Reset();
		}
		if (useSharedThread) {
			Gate<T>.SharedWorkerThread.Unregister();
		}
		this.disposed = true;
	}

	/// <summary>
	/// There is one worker per closed generic type. When registrationCount falls to zero the worker
	/// is disposed, and a later Queue recreates it through Instance.
	/// </summary>
	private static class SharedWorkerThread {
		
		private static Gate<T>.SharedWorkerThread.WorkerQueue instance;
		private static int registrationCount;
		private static readonly object registrationLock = new object();
		private static Gate<T>.SharedWorkerThread.WorkerQueue Instance {
			get {
				// Created lazily. Queue reaches this only while holding registrationLock.
				return instance ?? (instance = new Gate<T>.SharedWorkerThread.WorkerQueue());
			}
		}
	
		static SharedWorkerThread() {
			registrationCount = 0;
			// Removing before adding keeps the handler from being attached twice.
			System.AppDomain.CurrentDomain.DomainUnload -= new System.EventHandler(OnDomainUnload);
			System.AppDomain.CurrentDomain.DomainUnload += new System.EventHandler(OnDomainUnload);
		}
		
		private static void OnDomainUnload(object sender, System.EventArgs e) {
			// Stops the worker whatever the registration count is, and zeroes that count.
			DisposeWorker();
			System.AppDomain.CurrentDomain.DomainUnload -= new System.EventHandler(OnDomainUnload);
		}
	
		public static void Register() {
			lock (registrationLock) Gate<T>.SharedWorkerThread.registrationCount++;
		}
	
		public static void Unregister() {
			// Locked, since the finalizer of an undisposed Gate unregisters on its own thread.
			lock (registrationLock) {
				Gate<T>.SharedWorkerThread.registrationCount--;
				if (Gate<T>.SharedWorkerThread.registrationCount < 0) Rewired.Logger.LogError("SharedThread: Too many calls to Unregister.", true);
				if (Gate<T>.SharedWorkerThread.registrationCount == 0) {
					Gate<T>.SharedWorkerThread.DisposeWorker();
				}
			}
		}
		
		public static void Queue(WaitCallback waitCallback) {
			lock (registrationLock) Gate<T>.SharedWorkerThread.Instance.Enqueue(waitCallback);
		}

		private static void DisposeWorker() {
			if (Gate<T>.SharedWorkerThread.instance != null) Gate<T>.SharedWorkerThread.instance.Dispose();
			Gate<T>.SharedWorkerThread.instance = null;
			// Zeroing the count lets registration start over after an unload or an excess
			// Unregister.
			Gate<T>.SharedWorkerThread.registrationCount = 0;
		}

		private class WorkerQueue : System.IDisposable {
			private readonly object syncRoot;
			private System.Collections.Generic.List<System.Threading.WaitCallback> pendingCallbacks;
			private System.Collections.Generic.List<System.Threading.WaitCallback> processingCallbacks;
			private Thread thread;
			private AutoResetEvent signal;
			private bool running;
			private bool stopRequested;
			private bool failed;
			private bool disposed;
		
			public WorkerQueue() {
				syncRoot = new object();
				pendingCallbacks = new System.Collections.Generic.List<System.Threading.WaitCallback>();
				processingCallbacks = new System.Collections.Generic.List<System.Threading.WaitCallback>();
				signal = new AutoResetEvent(false);
			}
		
			public void Enqueue(WaitCallback waitCallback) {
				// Once thread creation has failed or a stop is pending, the callback is dropped
				// without notice. The Gate then stays Queued and refuses Start until Reset.
				if (!EnsureThread()) return;
				if (waitCallback == null) throw new System.ArgumentNullException("waitCallback");
				lock (syncRoot) {
					this.pendingCallbacks.Add(waitCallback);
				}
				// An AutoResetEvent merges several Sets into one wake, and the loop drains the
				// whole pending list on each wake.
				signal.Set();
			}
		
			private bool EnsureThread() {
				if (this.failed) return false;
				if (this.stopRequested) return false;
				if (this.running) return true;
				// thread is set before the new thread sets running, so this check stops a second
				// thread from starting in that gap.
				if (this.thread != null) return true;
				try {
					WorkerQueue.ThreadStarter starter = new WorkerQueue.ThreadStarter();
					starter.owner = this;
					starter.readyEvent = new System.Threading.ManualResetEvent(false);
					this.thread = new System.Threading.Thread(new System.Threading.ThreadStart(starter.Run));
					this.thread.IsBackground = true;
					this.thread.Start();
					// Waits until the new thread has entered Run before Enqueue adds its callback.
					starter.readyEvent.WaitOne();
					return true;
				} catch(System.Exception ex) {
					Rewired.Logger.LogError("An exception occurred trying to initialize the thread pool.\n" + ex.ToString(), true);
					this.thread = null;
					this.failed = true;
					return false;
				}
			}
			
			private void ProcessLoop() {
				this.running = true;
				while(!this.stopRequested) {
					signal.WaitOne();
					if (stopRequested) break;
					lock(syncRoot) {
						// Swapping under the lock lets Enqueue keep adding while the taken batch
						// runs unlocked. With pending [a, b] and processing [], the swap leaves
						// processing [a, b] and pending []. The Clear below empties the batch list
						// for the next swap.
						Rewired.Utils.MiscTools.Swap(ref this.pendingCallbacks, ref this.processingCallbacks);
					}
					System.Collections.Generic.List<System.Threading.WaitCallback> callbacks = this.processingCallbacks;
					int count = callbacks.Count;
					if (count == 0) continue;
					for(int i = 0; i < count; i++) {
						// Each callback is caught separately, so one that throws neither skips the
						// rest of the batch nor ends the thread.
						try {
							callbacks[i](null);
						} catch(System.Exception ex) {
							Rewired.Logger.LogError("Exception occurred in thread pool callback.\n" + ex.ToString(), true);
						}
					}
					callbacks.Clear();
				}
				// On stop, callbacks that have not run yet are discarded.
				lock(syncRoot) {
					this.pendingCallbacks.Clear();
					this.processingCallbacks.Clear();
				}
				this.stopRequested = false;
				this.running = false;
			}
			
			private void MarkStopping() {
				this.thread = null;
				this.failed = false;
				this.stopRequested = true;
			}
			
			private void Stop() {
				MarkStopping();
				try {
					// Wakes the loop so it sees stopRequested. A batch already running finishes
					// before the loop exits.
					signal.Set();
				} catch(System.ObjectDisposedException) { }
			}
		
			public void Dispose() {
				Dispose(true);
				System.GC.SuppressFinalize(this);
			}
			
			~WorkerQueue() {
				Dispose(false);
			}
			
			protected virtual void Dispose(bool disposing) {
				if (this.disposed) return;
				Stop();
				this.disposed = true;
			}

			private sealed class ThreadStarter {

				public ManualResetEvent readyEvent;

				public Gate<T>.SharedWorkerThread.WorkerQueue owner;
				
				public void Run() {
					readyEvent.Set();
					owner.ProcessLoop();
				}
			}
		}
	}
	
    private enum ValueState {
        Idle = 0,
        Queued = 1,
        Completed = 2
	}

	private Gate<T>.ValueState state;
	private T currentValue;
	private System.Threading.WaitCallback computeCallback;
	private object syncRoot;
	private System.Func<T> resultDelegate;
	private bool useSharedThread;
	private bool disposed;
}
