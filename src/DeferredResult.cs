/*
 * Runs a result-producing delegate off the calling thread and lets the caller poll for the
 * outcome. TryStart queues DoWork either on the .NET thread pool or on one shared background
 * thread. DoWork runs the delegate under the instance lock and marks the result as received, and
 * TryTakeResult consumes that mark back to Idle. The shared thread is reference-counted:
 * construction with useSharedThread calls Acquire, the dispose path calls Release, and the worker
 * is torn down when the count reaches zero.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Rewired;
using Rewired.Utils;

internal class DeferredResult<T> {

    /// <summary>
    /// Moves Idle to AwaitingResult in TryStart, AwaitingResult to ResultReceived in DoWork, and
    /// back to Idle in TryTakeResult or Reset.
    /// </summary>
    private ResultState _state;
    private T _result;
    private WaitCallback _workCallback;
    private object _criticalSection;
    private Func<T> _resultDelegate;
    private bool _useSharedThread;
    private bool _disposed;

    public bool IsResultPending {
        get {
            // Stays true after the delegate has finished until the result is taken, so it covers
            // both a running and an untaken run.
            return _state == ResultState.AwaitingResult || _state == ResultState.ResultReceived;
        }
    }

    public bool TryTakeResult() {
        // Returns true at most once per completed run because it drops the state to Idle; Result
        // keeps the value until the next TryStart or Reset.
        bool received = _state == ResultState.ResultReceived;
        if(received) {
            _state = ResultState.Idle;
        }
        return received;
    }

    public T Result {
        get {
            return _result;
        }
    }

    public DeferredResult(bool useSharedThread, Func<T> resultDelegate) {

        _useSharedThread = useSharedThread;
        // The null check comes before Acquire, so a rejected delegate never increments the
        // shared-thread count.
        if(resultDelegate == null) throw new System.ArgumentNullException("resultDelegate");

        _resultDelegate = resultDelegate;
        _workCallback = new WaitCallback(DoWork);
        _criticalSection = new object();
        _state = ResultState.Idle;

        // Must be balanced by Release through Dispose4 or the finalizer, or the shared worker is
        // never torn down.
        if(useSharedThread) SharedWorkerThread.Acquire();
    }

    public bool TryStart() {

        lock(_criticalSection) {
            // Only an in-flight run is refused; a received but untaken result is discarded and a
            // new run starts.
            if(_state == ResultState.AwaitingResult) return false;
            _result = default(T);
            _state = ResultState.AwaitingResult;
        }

        // The callback is queued after the lock is released; DoWork rechecks the state, so a Reset
        // in between turns the queued run into a no-op.
        if(_useSharedThread) {
            SharedWorkerThread.Enqueue(_workCallback);
        } else {
            // The state argument is ignored by DoWork; the shared thread invokes callbacks with
            // null instead.
            ThreadPool.QueueUserWorkItem(_workCallback, this);
        }

        return true;
    }

    public void Reset() {
        lock(_criticalSection) {
            _result = default(T);
            _state = ResultState.Idle;
        }
    }

    private void DoWork(object state) {
        lock(_criticalSection) {
            if(_state != ResultState.AwaitingResult) return;
            // The delegate runs while holding the lock, so TryStart and Reset on other threads
            // block until it returns; if it throws, the state stays AwaitingResult and TryStart
            // returns false until Reset.
            _result = _resultDelegate();
            _state = ResultState.ResultReceived;
        }
    }

    public void Dispose4() {

        Dispose3(true);
        GC.SuppressFinalize(this);

    }

    ~DeferredResult() {

        Dispose3(false);

    }

    protected virtual void Dispose3(bool disposing) {
        // Makes a second Dispose4 or a later finalizer a no-op, so each instance releases its
        // shared-thread reference at most once.
        if(_disposed) return;

        if(disposing) {
            // Only the explicit path takes the lock via Reset; the finalizer path just releases
            // the shared-thread reference.
            Reset();
        }

        if(_useSharedThread) {
            SharedWorkerThread.Release();
        }

        _disposed = true;
    }

    private sealed class SharedWorkerThread {

        private static SharedWorkerThread _instance;
        private static readonly object _sync = new object();

        private WorkerQueue _workerQueue;
        private int _counter;
        private bool _disposed;

        private static SharedWorkerThread Instance {
            get {
                // The getter does not assign; the constructor stores itself into _instance.
                // Callers hold _sync while using it.
                return _instance ?? new SharedWorkerThread();
            }
        }

        private WorkerQueue Queue {
            get {
                return _workerQueue ?? (_workerQueue = new WorkerQueue());
            }
        }

        private SharedWorkerThread() {

            var instance = _instance;
            if(instance != null) instance.Dispose();

            _instance = this;

        }

        private void Register() {

            _counter++;

        }

        private void Unregister() {

            _counter--;
            // With two instances acquired the count goes 2, then 1, then 0, and the last release
            // disposes the queue and clears _instance; the next Acquire or Enqueue builds a fresh
            // worker.
            if(_counter < 0) Logger.LogError("SharedThread: Too many calls to Unregister.", true);

            // No more callers, dispose instance
            if(_counter == 0) Dispose();

        }

        private void QueueUserWorkItem(WaitCallback callback) {
            Queue.Enqueue(callback);
        }

        private void RequestStop() {
            Queue.RequestStop();
        }

        private bool CheckPollThread() {
            return Queue.CanAcceptWork();
        }

        #region IDisposable

        private void Dispose() {

            Dispose(true);
            GC.SuppressFinalize(this);

        }

        ~SharedWorkerThread() {

            Dispose(false);

        }

        private void Dispose(bool disposing) {

            if(_disposed) return;

            if(disposing && _workerQueue != null) {
                _workerQueue.Dispose();
                _workerQueue = null;
            }

            _counter = 0;

            // reset containing instance if disposing the instance itself
            if(_instance == this)
                _instance = null;

            _disposed = true;

        }

        #endregion

        // Public methods

        public static void Acquire() {

            lock(_sync) {
                Instance.Register();
            }

        }

        public static void Release() {

            lock(_sync) {
                var instance = _instance;
                // A Release with no live shared worker is ignored.
                if(instance == null) return;

                instance.Unregister();
            }

        }

        public static void Enqueue(WaitCallback callback) {

            lock(_sync) {
                // May create a new shared worker with a count of zero if none exists.
                Instance.QueueUserWorkItem(callback);
            }

        }

        private class WorkerQueue : IDisposable {

            private readonly object _criticalSection;
            private List<WaitCallback> _queue;
            private List<WaitCallback> _queueTarget;

            private Thread _thread;
            private AutoResetEvent _event;
            private bool _running;
            private bool _stopRequested;
            private bool _failed;
            private bool _disposed;

            public WorkerQueue() {

                _criticalSection = new object();

                _queue = new List<WaitCallback>();
                _queueTarget = new List<WaitCallback>();

                _event = new AutoResetEvent(false);
            }

            public void Enqueue(WaitCallback waitCallback) {
                // If the thread failed to start or a stop is pending, the callback is dropped
                // without running.
                if(!CheckInit()) return;
                if(waitCallback == null) throw new System.ArgumentNullException("waitCallback");

                lock(_criticalSection) {
                    _queue.Add(waitCallback);
                }

                // An AutoResetEvent collapses several Set calls into one wake, which is why the
                // loop drains the whole list on each wake.
                _event.Set();
            }

            public void RequestStop() {
                Stop();
            }

            public bool CanAcceptWork() {
                return CheckInit();
            }

            private bool CheckInit() {
                if(_failed) return false;
                if(_stopRequested) return false;
                if(_running) return true;
                if(_thread != null) return true;
                return Init();
            }

            private bool Init() {

                // Start thread and try to create the thread

                try {

                    // Makes Init block until the new thread's body has begun, though ThreadLoop
                    // may not yet have set _running.
                    var initEvent = new ManualResetEvent(false);

                    _thread = new Thread(() => {
                        initEvent.Set();
                        ThreadLoop();
                    });

                    _thread.IsBackground = true;
                    _thread.Start();

                    // Wait for the thread to start

                    initEvent.WaitOne();

                    return true;

                } catch(Exception ex) {

                    Logger.LogError("An exception occurred trying to initialize the thread pool." + '\n' + ex, true);

                    _thread = null;
                    _failed = true;

                    return false;

                }

            }

            private void ThreadLoop() {

                _running = true;

                while(!_stopRequested) {

                    _event.WaitOne();

                    if(_stopRequested) break;

                    lock(_criticalSection) {
                        // Swapping the buffers under the lock lets producers keep adding to the
                        // fresh _queue while the taken batch runs without the lock.
                        MiscTools.Swap(ref _queue, ref _queueTarget);
                    }

                    // Execute all items in the queue
                    var queueTarget = _queueTarget;

                    int count = queueTarget.Count;

                    if(count == 0) {
                        continue;
                    }

                    for(int i = 0; i < count; i++) {

                        try {

                            // A throwing callback is logged and the rest of the batch still runs.
                            queueTarget[i](null);

                        } catch(Exception ex) {

                            Logger.LogError("Exception occurred in thread pool callback." + '\n' + ex, true);

                        }

                    }

                    queueTarget.Clear();

                }

                lock(_criticalSection) {
                    _queue.Clear();
                    _queueTarget.Clear();
                }

                // Clearing these flags after exit lets CheckInit start a new thread on later work.
                _stopRequested = false;
                _running = false;

            }

            private void LocalDispose() {
                // Dropping _thread and raising _stopRequested makes the loop exit at its next
                // wake; Stop then signals the event to force that wake.
                _thread = null;
                _failed = false;
                _stopRequested = true;
            }

            private void Stop() {
                LocalDispose();
                try {
                    _event.Set();
                } catch(ObjectDisposedException) {
                }
            }

            public void Dispose() {

                Dispose7(true);
                GC.SuppressFinalize(this);

            }

            ~WorkerQueue() {

                Dispose7(false);

            }

            protected virtual void Dispose7(bool disposing) {
                if(_disposed) return;

                // Both the explicit and the finalizer paths stop the worker thread.
                Stop();

                _disposed = true;
            }

        }

    }

    private enum ResultState {
        Idle = 0,
        AwaitingResult = 1,
        ResultReceived = 2,
    }

}
