/// <summary>
/// Runs a supplied function off the calling thread and lets the caller poll for its result.
/// TryBeginCompute marks the instance AwaitingResult under syncRoot, then queues Compute either on
/// the .NET thread pool or on one background thread shared by all instances of the same T. Compute
/// runs the delegate under that same lock and marks the result received, unless Reset has returned
/// the state to Idle first. The caller polls IsInProgress, claims the result once with
/// TryConsumeResult and reads Result. The shared thread is reference-counted: each instance built
/// with useSharedThread registers in its constructor and unregisters in Dispose2, and the last
/// unregister disposes the pool and stops its thread.
/// </summary>
internal class DeferredResult<T> {
    /// <summary>
    /// Moves Idle to AwaitingResult (TryBeginCompute), then to ResultReceived (Compute), then back
    /// to Idle (TryConsumeResult or Reset).
    /// </summary>
    private DeferredResult<T>.DeferredState state;
    private T result;
    private System.Threading.WaitCallback computeCallback;
    private object syncRoot;
    private System.Func<T> resultDelegate;
    private bool useSharedThread;
    private bool disposed;
    public bool IsInProgress {
        get {
            // Stays true after the result arrives, until it is consumed or reset, so
            // TryConsumeResult is what tells a finished computation from a pending one.
            return state == DeferredResult<T>.DeferredState.AwaitingResult || state == DeferredResult<T>.DeferredState.ResultReceived;
        }
    }
    /// <summary>
    /// Returns true at most once per computed result: a second call after a successful one sees
    /// Idle and returns false. Result itself is left in place.
    /// </summary>
    public bool TryConsumeResult() {
        bool received = state == DeferredResult<T>.DeferredState.ResultReceived;
        if (received) {
            state = DeferredResult<T>.DeferredState.Idle;
        }
        return received;
    }
    public T Result {
        get {
            return result;
        }
    }
    public DeferredResult(bool useSharedThread, System.Func<T> resultDelegate) {
        this.useSharedThread = useSharedThread;
        if (resultDelegate == null) {
            throw new System.ArgumentNullException("resultDelegate");
        }
        this.resultDelegate = resultDelegate;
        // Created once and reused for every queued run.
        computeCallback = new System.Threading.WaitCallback(Compute);
        syncRoot = new object();
        state = DeferredResult<T>.DeferredState.Idle;
        // Adds one registration to the shared pool, which Dispose2 later removes.
        if (useSharedThread) {
            DeferredResult<T>.SharedThreadPool.Acquire();
        }
    }
    public bool TryBeginCompute() {
        lock (syncRoot) {
            // A second call while work is pending is refused. A call after ResultReceived is
            // accepted and discards the unread result.
            if (state == DeferredResult<T>.DeferredState.AwaitingResult) {
                return false;
            }
            result = default(T);
            state = DeferredResult<T>.DeferredState.AwaitingResult;
        }
        // Queued after the lock is released; Compute takes syncRoot again when it runs.
        if (useSharedThread) {
            DeferredResult<T>.SharedThreadPool.QueueWorkItem(computeCallback);
        } else {
            System.Threading.ThreadPool.QueueUserWorkItem(computeCallback, this);
        }
        return true;
    }
    public void Reset() {
        lock (syncRoot) {
            // Because Compute checks the state under this lock, a Reset before a queued Compute
            // runs makes that run return without calling the delegate. A Reset during the delegate
            // waits for it to finish.
            result = default(T);
            state = DeferredResult<T>.DeferredState.Idle;
        }
    }
    private void Compute(object stateInfo) {
        lock (syncRoot) {
            if (state != DeferredResult<T>.DeferredState.AwaitingResult) {
                return;
            }
            // The delegate runs while syncRoot is held, so TryBeginCompute and Reset block until
            // it returns. If it throws, the state stays AwaitingResult and TryBeginCompute refuses
            // new work until Reset.
            result = resultDelegate.Invoke();
            state = DeferredResult<T>.DeferredState.ResultReceived;
        }
    }
    public void Dispose3() {
        Dispose2(true);
        System.GC.SuppressFinalize(this);
    }
    ~DeferredResult() {
        Dispose2(false);
    }
    /// <summary>
    /// The disposed flag makes repeat calls do nothing, so the shared registration is released at
    /// most once. The finalizer path skips Reset.
    /// </summary>
    protected virtual void Dispose2(bool disposing) {
        if (disposed) {
            return;
        }
        if (disposing) {
            Reset();
        }
        if (useSharedThread) {
            DeferredResult<T>.SharedThreadPool.Release();
        }
        disposed = true;
    }
    /// <summary>
    /// Holds one current pool per closed T in a static field and hands the worker queue to it.
    /// Acquire, Release and QueueWorkItem all serialize on registrationLock.
    /// </summary>
    private sealed class SharedThreadPool {
        private static DeferredResult<T>.SharedThreadPool instance;
        private static readonly object registrationLock = new object();
        private DeferredResult<T>.SharedThreadPool.WorkerQueue workerQueue;
        private int registrationCount;
        private bool disposed;
        private static DeferredResult<T>.SharedThreadPool Instance {
            get {
                // No assignment is needed here: the constructor stores itself in instance, so the
                // new pool becomes the current one.
                return DeferredResult<T>.SharedThreadPool.instance ?? new DeferredResult<T>.SharedThreadPool();
            }
        }
        private DeferredResult<T>.SharedThreadPool.WorkerQueue Queue {
            get {
                return workerQueue ?? (workerQueue = new DeferredResult<T>.SharedThreadPool.WorkerQueue());
            }
        }
        private SharedThreadPool() {
            DeferredResult<T>.SharedThreadPool previous = DeferredResult<T>.SharedThreadPool.instance;
            if (previous != null) {
                // Any earlier pool still stored is disposed before the new one takes its place.
                previous.DisposeInstance();
            }
            DeferredResult<T>.SharedThreadPool.instance = this;
        }
        private void Register() {
            registrationCount++;
        }
        private void Unregister() {
            registrationCount--;
            // Logs and carries on. With a negative count the zero check below does not fire.
            if (registrationCount < 0) {
                Rewired.Logger.LogError((object)"SharedThread: Too many calls to Unregister.", true);
            }
            if (registrationCount == 0) {
                // The last registration disposes the pool, which stops its worker and drops any
                // callbacks not yet run.
                DisposeInstance();
            }
        }
        private void Enqueue(System.Threading.WaitCallback callback) {
            Queue.Enqueue(callback);
        }
        private void DisposeInstance() {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
        ~SharedThreadPool() {
            Dispose(false);
        }
        private void Dispose(bool disposing) {
            if (disposed) {
                return;
            }
            if (disposing && workerQueue != null) {
                workerQueue.Dispose();
                workerQueue = null;
            }
            registrationCount = 0;
            // Clears the static slot only if it still points here, so disposing an older pool
            // cannot detach a newer one.
            if ((object)DeferredResult<T>.SharedThreadPool.instance == (object)this) {
                DeferredResult<T>.SharedThreadPool.instance = null;
            }
            disposed = true;
        }
        public static void Acquire() {
            lock (registrationLock) {
                DeferredResult<T>.SharedThreadPool.Instance.Register();
            }
        }
        public static void Release() {
            lock (registrationLock) {
                DeferredResult<T>.SharedThreadPool current = DeferredResult<T>.SharedThreadPool.instance;
                // A Release with no current pool is ignored.
                if (current == null) {
                    return;
                }
                current.Unregister();
            }
        }
        public static void QueueWorkItem(System.Threading.WaitCallback callback) {
            lock (registrationLock) {
                // Goes through Instance, so a pool is created if none exists, even with a
                // registration count of zero.
                DeferredResult<T>.SharedThreadPool.Instance.Enqueue(callback);
            }
        }
        private class WorkerQueue : System.IDisposable {
            private readonly object syncRoot;
            /// <summary>
            /// Double buffer: Enqueue adds here under syncRoot. The worker swaps this list with
            /// processingCallbacks and runs that one outside the lock, so producers never wait on
            /// callbacks.
            /// </summary>
            private System.Collections.Generic.List<System.Threading.WaitCallback> pendingCallbacks;
            private System.Collections.Generic.List<System.Threading.WaitCallback> processingCallbacks;
            private System.Threading.Thread thread;
            private System.Threading.AutoResetEvent signal;
            private bool isRunning;
            private bool stopRequested;
            private bool initFailed;
            private bool disposed;
            public WorkerQueue() {
                syncRoot = new object();
                pendingCallbacks = new System.Collections.Generic.List<System.Threading.WaitCallback>();
                processingCallbacks = new System.Collections.Generic.List<System.Threading.WaitCallback>();
                signal = new System.Threading.AutoResetEvent(false);
            }
            public void Enqueue(System.Threading.WaitCallback waitCallback) {
                // If the thread cannot be started or a stop has been requested, this returns
                // without queuing the callback.
                if (!TryEnsureThread()) {
                    return;
                }
                if (waitCallback == null) {
                    throw new System.ArgumentNullException("waitCallback");
                }
                lock (syncRoot) {
                    pendingCallbacks.Add(waitCallback);
                }
                signal.Set();
            }
            public void Stop() {
                StopInternal();
            }
            public bool EnsureStarted() {
                return TryEnsureThread();
            }
            private bool TryEnsureThread() {
                if (initFailed) {
                    return false;
                }
                if (stopRequested) {
                    return false;
                }
                if (isRunning) {
                    return true;
                }
                if (thread != null) {
                    return true;
                }
                return StartThread();
            }
            private bool StartThread() {
                DeferredResult<T>.SharedThreadPool.WorkerQueue.ThreadStarter starter = new DeferredResult<T>.SharedThreadPool.WorkerQueue.ThreadStarter();
                starter.owner = this;
                try {
                    starter.startedEvent = new System.Threading.ManualResetEvent(false);
                    thread = new System.Threading.Thread(new System.Threading.ThreadStart(starter.Run));
                    thread.IsBackground = true;
                    thread.Start();
                    // Blocks until the new thread has entered ThreadStarter.Run. isRunning is set
                    // just after that, so it may still be false when this returns.
                    starter.startedEvent.WaitOne();
                    return true;
                } catch (System.Exception ex) {
                    Rewired.Logger.LogError((object)("An exception occurred trying to initialize the thread pool.\n" + ex), true);
                    thread = null;
                    // From here every later Enqueue returns immediately, until MarkStopped clears
                    // the flag.
                    initFailed = true;
                    return false;
                }
            }
            private void ThreadLoop() {
                isRunning = true;
                while (!stopRequested) {
                    // An AutoResetEvent folds several Set calls into one wake, and the swap below
                    // takes every callback added so far. Example: three Enqueue calls before the
                    // worker wakes give one wake and three callbacks run in order.
                    signal.WaitOne();
                    if (stopRequested) {
                        break;
                    }
                    lock (syncRoot) {
                        Rewired.Utils.MiscTools.Swap<System.Collections.Generic.List<System.Threading.WaitCallback>>(ref pendingCallbacks, ref processingCallbacks);
                    }
                    System.Collections.Generic.List<System.Threading.WaitCallback> callbacks = processingCallbacks;
                    int count = callbacks.Count;
                    if (count == 0) {
                        continue;
                    }
                    for (int i = 0; i < count; i++) {
                        try {
                            // A throwing callback is logged and the rest of the batch still runs.
                            callbacks[i].Invoke(null);
                        } catch (System.Exception ex) {
                            Rewired.Logger.LogError((object)("Exception occurred in thread pool callback.\n" + ex), true);
                        }
                    }
                    // Emptied here so that, after the next swap, it serves as the empty pending
                    // list.
                    callbacks.Clear();
                }
                lock (syncRoot) {
                    pendingCallbacks.Clear();
                    processingCallbacks.Clear();
                }
                // Cleared on exit, so TryEnsureThread can start a new thread once this loop has
                // ended.
                stopRequested = false;
                isRunning = false;
            }
            private void MarkStopped() {
                // Clears thread and sets stopRequested, so TryEnsureThread returns false until the
                // running loop exits and clears the flag.
                thread = null;
                initFailed = false;
                stopRequested = true;
            }
            private void StopInternal() {
                MarkStopped();
                try {
                    signal.Set();
                } catch (System.ObjectDisposedException) {
                }
            }
            public void Dispose() {
                Dispose6(true);
                System.GC.SuppressFinalize(this);
            }
            ~WorkerQueue() {
                Dispose6(false);
            }
            protected virtual void Dispose6(bool disposing) {
                if (disposed) {
                    return;
                }
                // Dispose and the finalizer both only request a stop; the loop exits on its next
                // wake.
                StopInternal();
                disposed = true;
            }
            private sealed class ThreadStarter {
                public DeferredResult<T>.SharedThreadPool.WorkerQueue owner;
                public System.Threading.ManualResetEvent startedEvent;
                public ThreadStarter() {
                }
                internal void Run() {
                    // Releases StartThread before the loop begins, so the caller is never blocked
                    // by queued work.
                    startedEvent.Set();
                    owner.ThreadLoop();
                }
            }
        }
    }
    private enum DeferredState : int {
        Idle = 0,
        AwaitingResult = 1,
        ResultReceived = 2,
    }
}
