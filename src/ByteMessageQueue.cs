using System;
using System.Collections.Generic;

using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;

/// <summary>
/// An allocation-free, generic, variable-length object message queue.
/// This must be a buffer able to hold variable-length data and not simply a Queue&lt;T&gt;.
/// It uses our memory buffer handler to prevent any GC allocs or stack allocations during use.
/// Any object data pulled from the pool must be recycled by returning it to the pool.
/// </summary>
class ByteMessageQueue : IDisposable  {
    /// <summary>
    /// Message bytes live here. Each queued entry records only where its bytes start, how long they
    /// are, and a checksum used to confirm they are still present.
    /// </summary>
    private RingBuffer _buffer;
    private System.Action<object> _lostCustomDataDisposalDelegate;
    private ObjectPool<QueuedMessage> _entryPool; // object pool to recycle QueuedMessage instances
    private Queue<QueuedMessage> _queue; // queue containing QueuedMessage objects

    /// <summary>
    /// True if the queue contains at least one message with valid data.
    /// </summary>
    public bool HasData {
        // This is not a pure query. It can drop stale messages and invoke the lost-data delegate,
        // just as PeekDataLength does.
        get {
            return HasValidEntry();
        }
    }

    #region Constructors

    /// <summary>
    /// Creates a message queue with queuing capability only with generic types.
    /// This queue is like a byte queue that can hold variable-length data and object data.
    /// </summary>
    /// <param name="byteCapacity">The initial capacity (in bytes) of the buffer for variable-length data.</param>
    /// <param name="startingQueueSize">The initial size of the object queue that holds information about the variable-length data and object data.</param>
    /// <param name="lostCustomDataDisposalDelegate">A delegate to handle disposing of custom data if the message is for any reason lost (not processed). This does not specifically refer to updated generic data. Only the custom generic data that is being lost needs to be handled.</param>
    public ByteMessageQueue(int byteCapacity, int startingQueueSize, System.Action<object> lostCustomDataDisposalDelegate = null) {
        // A zero or negative byte capacity is rejected before any buffer or pool is created.
        if (byteCapacity <= 0) throw new System.ArgumentOutOfRangeException("capacity");
        _buffer = new RingBuffer(byteCapacity);

        // The pool's second delegate only clears Data. Offset, Length and Checksum need no reset
        // because Set always overwrites them before an entry is queued.
        _entryPool = new ObjectPool<QueuedMessage>(startingQueueSize, () => new QueuedMessage(), entry => entry.ClearData());
        // startingQueueSize is only an initial size, since Queue<T> grows as needed. The number of
        // messages is limited by what the ring buffer accepts, not by this value.
        _queue = new Queue<QueuedMessage>(startingQueueSize);
        _lostCustomDataDisposalDelegate = lostCustomDataDisposalDelegate;
    }

    #endregion

    #region Public Methods - Enqueue

    /// <summary>
    /// Enqueues a message containing variable-length data and optional object data.
    /// This method is intended for internal unsafe Rewired code calls.
    /// </summary>
    /// <param name="data">A pointer to the data. Null is acceptable if data length &lt;= 0.</param>
    /// <param name="dataLength">The length of the message data in bytes.</param>
    /// <param name="objData">Custom user data to include in the message.</param>
    /// <returns>True if the message was enqueued. False if the variable-length data queue is full.</returns>
    public unsafe bool Enqueue(byte* data, int dataLength, object objData) {
        // An empty message is rejected, so every queued entry has a positive Length.
        if (data == null || dataLength <= 0) return false;
        int queuedDataWriteIndex;
        uint crc32;
        // The ring buffer is written before a pool entry is taken, so a failed write leaves the
        // pool and queue untouched.
        int resultDataLen = _buffer.Write(data, dataLength, dataLength, out queuedDataWriteIndex, out crc32);
        // A partial write counts as failure. Nothing is queued and the call returns false, so the
        // caller still owns objData.
        if (resultDataLen < dataLength) return false; // failed to enqueue
        var entry = _entryPool.Get();
        entry.Set(queuedDataWriteIndex, dataLength, crc32, objData);
        _queue.Enqueue(entry);
        return true;
    }

    /// <summary>
    /// Enqueues a message containing variable-length data and optional object data.
    /// </summary>
    /// <param name="data">A pointer to the data. Null is acceptable if data length &lt;= 0.</param>
    /// <param name="dataLength">The length of the message data in bytes.</param>
    /// <returns>True if the message was enqueued. False if the variable-length data queue is full.</returns>
    public unsafe bool Enqueue(byte* data, int dataLength) {
        return Enqueue(data, dataLength, (object)null);
    }

    /// <summary>
    /// Enqueues a message containing variable-length data and optional object data.
    /// </summary>
    /// <param name="data">A pointer to the data. Null is acceptable if data length &lt;= 0.</param>
    /// <param name="dataLength">The length of the message data in bytes.</param>
    /// <param name="objData">Custom user data to include in the message.</param>
    /// <returns>True if the message was enqueued. False if the variable-length data queue is full.</returns>
    public unsafe bool Enqueue(System.IntPtr data, int dataLength, object objData) {
        // This is checked here as well as in the pointer overload, because the cast must not
        // produce a null byte pointer.
        if (data == System.IntPtr.Zero || dataLength <= 0) return false;
        return Enqueue((byte*)data, dataLength, objData);
    }

    /// <summary>
    /// Enqueues a message containing variable-length data and optional object data.
    /// </summary>
    /// <param name="data">A pointer to the data. Null is acceptable if data length &lt;= 0.</param>
    /// <param name="dataLength">The length of the message data in bytes.</param>
    /// <returns>True if the message was enqueued. False if the variable-length data queue is full.</returns>
    public bool Enqueue(System.IntPtr data, int dataLength) {
        return Enqueue(data, dataLength, (object)null);
    }

    /// <summary>
    /// Enqueues a message containing variable-length data and optional object data.
    /// </summary>
    /// <param name="data">The array containing the data. Null is acceptable if data length &lt;= 0.</param>
    /// <param name="dataLength">The length of the message data in bytes.</param>
    /// <param name="objData">Custom user data to include in the message.</param>
    /// <param name="dataStartIndex">The index of the first byte in the array containing the bytes to copy into the internal buffer.</param>
    /// <returns>True if the message was enqueued. False if the variable-length data queue is full.</returns>
    public unsafe bool Enqueue(byte[] data, int dataLength, object objData, int dataStartIndex = 0) {
        // Example with a 10-byte array: dataStartIndex 4 and dataLength 6 passes (4 + 6 = 10),
        // while dataLength 7 fails (11 > 10).
        if (data == null || dataLength > data.Length) return false;
        // A negative start index is silently treated as 0 rather than rejected.
        if (dataStartIndex < 0) dataStartIndex = 0;
        if (dataStartIndex + dataLength > data.Length) return false;
        // The array is pinned only while the pointer overload runs. A dataLength of zero or less
        // is rejected there.
        fixed (byte* pData = data) {
            return Enqueue(pData + dataStartIndex, dataLength, objData);
        }
    }

    /// <summary>
    /// Enqueues a message containing variable-length data and optional object data.
    /// </summary>
    /// <param name="data">The array containing the data. Null is acceptable if data length &lt;= 0.</param>
    /// <param name="dataLength">The length of the message data in bytes.</param>
    /// <param name="dataStartIndex">The index of the first byte in the array containing the bytes to copy into the internal buffer.</param>
    /// <returns>True if the message was enqueued. False if the variable-length data queue is full.</returns>
    public bool Enqueue(byte[] data, int dataLength, int dataStartIndex = 0) {
        return Enqueue(data, dataLength, (object)null, dataStartIndex);
    }

    #endregion

    #region Public Methods - Peek

    /// <summary>
    /// Peeks at the length of the data of the oldest queued message with available variable-length queue data in the queue.
    /// Any other invalidated messages are removed from the queue.
    /// If there are no available messages with available variable-length queue data in the queue, -1 is returned.
    /// </summary>
    /// <returns>The length of the data of the oldest queued message with variable-length queue data. -1 if no such message is available.</returns>
    public int PeekDataLength() {
        // Get oldest valid available entry
        var entry = GetOldestValidEntry(false);
        // Returns -1 when no valid message remains. Any stale entries found on the way have
        // already been removed.
        if (entry == null) return -1; // no available entry

        return entry.Length;
    }

    #endregion

    #region Public Methods - Dequeue

    /// <summary>
    /// Dequeues the oldest available message from the queue, if variable-length data or custom data is available.
    /// If there are no available messages in the queue, -1 is returned.
    /// </summary>
    /// <param name="buffer">
    /// The buffer to copy the variable-length data into. It must be at least the length of the variable-length data of the oldest message in the queue. Call PeekDataLength to get the length of the data to be dequeued.
    /// </param>
    /// <param name="bufferLength">The length of the buffer.</param>
    /// <param name="objData">The optional user object data in the message.</param>
    /// <returns>The length of the dequeued data in the buffer. -1 if no message with variable-length data or custom data is available.</returns>
    public unsafe int Dequeue(byte* buffer, int bufferLength, out object objData) {
        // A null or empty destination is rejected before anything is removed from the queue, so no
        // message is lost.
        if (buffer == null || bufferLength <= 0) {
            objData = null;
            return -1;
        }

        // Get oldest valid available entry
        var entry = GetOldestValidEntry(true);
        if (entry == null) {
            objData = null;
            return -1; // no available entry
        }

        // The entry has already been taken off the queue, so a too-small buffer discards this
        // message for good and hands its attached object to the lost-data delegate. Peek, by
        // contrast, leaves the message queued.
        if (bufferLength < entry.Length) {
            Logger.LogError("The buffer is too small to hold the data. Call PeekDataLength before calling Dequeue to get the data length.", true);
            objData = null;
            ReturnEntry(entry, true);
            return -1;
        }

        // Read dequeued variable-length data from queue
        int dataLength = _buffer.Read(buffer, bufferLength, entry.Length, entry.Offset);
        // A short read is also treated as lost data. The entry is already dequeued, so its object
        // goes to the lost-data delegate.
        if (dataLength != entry.Length) {
            Logger.LogError("Failure reading data from buffer!", true);
            objData = null;
            ReturnEntry(entry, true);
            return -1;
        }
        // Data is read before ReturnEntry, because once the entry is back in the pool it may be
        // cleared or reused by the next Enqueue.
        objData = entry.Data;

        // False because the attached object now belongs to the caller, so the lost-data delegate
        // must not see it.
        ReturnEntry(entry, false);
        return dataLength;
    }

    /// <summary>
    /// Dequeues the oldest available message from the queue, if variable-length data or custom data is available.
    /// If there are no available messages in the queue, -1 is returned.
    /// </summary>
    /// <param name="buffer">
    /// The buffer to copy the variable-length data into. It must be at least the length of the variable-length data of the oldest message in the queue. Call PeekDataLength to get the length of the data to be dequeued.
    /// </param>
    /// <param name="bufferLength">The length of the buffer.</param>
    /// <returns>The length of the dequeued data in the buffer. -1 if no message with variable-length data or custom data is available.</returns>
    public unsafe int Dequeue(byte* buffer, int bufferLength) {
        object d;
        return Dequeue(buffer, bufferLength, out d);
    }

    /// <summary>
    /// Dequeues the oldest available message from the queue, if variable-length data or custom data is available.
    /// If there are no available messages in the queue, -1 is returned.
    /// </summary>
    /// <param name="buffer">
    /// A pointer to the buffer to copy the variable-length data into. It must be at least the length of the variable-length data of the oldest message in the queue. Call PeekDataLength to get the length of the data to be dequeued.
    /// </param>
    /// <param name="bufferLength">The length of the buffer.</param>
    /// <param name="objData">The optional user object data in the message.</param>
    /// <returns>The length of the dequeued data in the buffer. -1 if no message with variable-length data or custom data is available.</returns>
    public unsafe int Dequeue(System.IntPtr buffer, int bufferLength, out object objData) {
        if (buffer == System.IntPtr.Zero || bufferLength <= 0) {
            objData = null;
            return -1;
        }
        return Dequeue((byte*)buffer, bufferLength, out objData);
    }

    /// <summary>
    /// Dequeues the oldest available message from the queue, if variable-length data or custom data is available.
    /// If there are no available messages in the queue, -1 is returned.
    /// </summary>
    /// <param name="buffer">
    /// A pointer to the buffer to copy the variable-length data into. It must be at least the length of the variable-length data of the oldest message in the queue. Call PeekDataLength to get the length of the data to be dequeued.
    /// </param>
    /// <param name="bufferLength">The length of the buffer.</param>
    /// <returns>The length of the dequeued data in the buffer. -1 if no message with variable-length data or custom data is available.</returns>
    public int Dequeue(System.IntPtr buffer, int bufferLength) {
        object d;
        return Dequeue(buffer, bufferLength, out d);
    }

    /// <summary>
    /// Dequeues the oldest available message from the queue, if variable-length data or custom data is available.
    /// If there are no available messages in the queue, -1 is returned.
    /// </summary>
    /// <param name="buffer">
    /// The array to copy the variable-length data into. It must be at least the length of the variable-length data of the oldest message in the queue. Call PeekDataLength to get the length of the data to be dequeued.
    /// </param>
    /// <param name="objData">The optional user object data in the message.</param>
    /// <returns>The length of the dequeued data in the buffer. -1 if no message with variable-length data or custom data is available.</returns>
    public unsafe int Dequeue(byte[] buffer, out object objData) {
        // fixed yields a null pointer for an empty array, so an empty array is rejected here.
        if (buffer == null || buffer.Length == 0) {
            objData = null;
            return -1;
        }
        fixed (byte* pBuffer = buffer) {
            return Dequeue(pBuffer, buffer.Length, out objData);
        }
    }

    /// <summary>
    /// Dequeues the oldest available message from the queue, if variable-length data or custom data is available.
    /// If there are no available messages in the queue, -1 is returned.
    /// </summary>
    /// <param name="buffer">
    /// The array to copy the variable-length data into. It must be at least the length of the variable-length data of the oldest message in the queue. Call PeekDataLength to get the length of the data to be dequeued.
    /// </param>
    /// <returns>The length of the dequeued data in the buffer. -1 if no message with variable-length data or custom data is available.</returns>
    public int Dequeue(byte[] buffer) {
        object d;
        return Dequeue(buffer, out d);
    }

    #endregion

    #region Public Methods - Peek/Dequeue

    /// <summary>
    /// Peeks at the data of the oldest queued message with available variable-length queue data in the queue.
    /// If there are no available messages with available variable-length queue data in the queue, -1 is returned.
    /// If there are no available messages in the queue, -1 is returned.
    /// </summary>
    /// <param name="buffer">
    /// The buffer to copy the variable-length data into. It must be at least the length of the variable-length data of the oldest message in the queue. Call PeekDataLength to get the length of the data to be dequeued.
    /// </param>
    /// <param name="bufferLength">The length of the buffer.</param>
    /// <param name="objData">The optional user object data in the message.</param>
    /// <returns>The length of the peeked data in the buffer. -1 if no message with variable-length data or custom data is available.</returns>
    public unsafe int Peek(byte* buffer, int bufferLength, out object objData) {
        // Like Dequeue, a bad destination fails without touching the queue.
        if (buffer == null || bufferLength <= 0) {
            objData = null;
            return -1;
        }

        // Get oldest valid available entry
        var entry = GetOldestValidEntry(false);
        if (entry == null) {
            objData = null;
            return -1; // no valid available entry
        }

        // The entry stays queued and its object is not disposed, so the caller can retry with a
        // buffer of at least PeekDataLength bytes.
        if (bufferLength < entry.Length) {
            Logger.LogError("The buffer is too small to hold the data. Call PeekDataLength before calling Peek to get the data length.", true);
            objData = null;
            return -1;
        }

        // Read variable-length data from queue
        int dataLength = _buffer.Read(buffer, bufferLength, entry.Length, entry.Offset);
        // A failed read leaves the entry in the queue.
        if (dataLength != entry.Length) {
            Logger.LogError("Failure reading data from buffer!", true);
            objData = null;
            return -1;
        }
        objData = entry.Data;

        return dataLength;
    }

    /// <summary>
    /// Peeks at the data of the oldest queued message with available variable-length queue data in the queue.
    /// If there are no available messages with available variable-length queue data in the queue, -1 is returned.
    /// If there are no available messages in the queue, -1 is returned.
    /// </summary>
    /// <param name="buffer">
    /// The buffer to copy the variable-length data into. It must be at least the length of the variable-length data of the oldest message in the queue. Call PeekDataLength to get the length of the data to be dequeued.
    /// </param>
    /// <param name="bufferLength">The length of the buffer.</param>
    /// <returns>The length of the peeked data in the buffer. -1 if no message with variable-length data or custom data is available.</returns>
    public unsafe int Peek(byte* buffer, int bufferLength) {
        object d;
        return Peek(buffer, bufferLength, out d);
    }

    /// <summary>
    /// Peeks at the data of the oldest queued message with available variable-length queue data in the queue.
    /// If there are no available messages with available variable-length queue data in the queue, -1 is returned.
    /// If there are no available messages in the queue, -1 is returned.
    /// </summary>
    /// <param name="buffer">
    /// The buffer to copy the variable-length data into. It must be at least the length of the variable-length data of the oldest message in the queue. Call PeekDataLength to get the length of the data to be dequeued.
    /// </param>
    /// <param name="bufferLength">The length of the buffer.</param>
    /// <param name="objData">The optional user object data in the message.</param>
    /// <returns>The length of the peeked data in the buffer. -1 if no message with variable-length data or custom data is available.</returns>
    public unsafe int Peek(System.IntPtr buffer, int bufferLength, out object objData) {
        if (buffer == System.IntPtr.Zero || bufferLength <= 0) {
            objData = null;
            return -1;
        }
        return Peek((byte*)buffer, bufferLength, out objData);
    }

    /// <summary>
    /// Peeks at the data of the oldest queued message with available variable-length queue data in the queue.
    /// If there are no available messages with available variable-length queue data in the queue, -1 is returned.
    /// If there are no available messages in the queue, -1 is returned.
    /// </summary>
    /// <param name="buffer">
    /// The buffer to copy the variable-length data into. It must be at least the length of the variable-length data of the oldest message in the queue. Call PeekDataLength to get the length of the data to be dequeued.
    /// </param>
    /// <param name="bufferLength">The length of the buffer.</param>
    /// <returns>The length of the peeked data in the buffer. -1 if no message with variable-length data or custom data is available.</returns>
    public int Peek(System.IntPtr buffer, int bufferLength) {
        object d;
        return Peek(buffer, bufferLength, out d);
    }

    /// <summary>
    /// Peeks at the data of the oldest queued message with available variable-length queue data in the queue.
    /// If there are no available messages with available variable-length queue data in the queue, -1 is returned.
    /// If there are no available messages in the queue, -1 is returned.
    /// </summary>
    /// <param name="buffer">
    /// The array to copy the variable-length data into. It must be at least the length of the variable-length data of the oldest message in the queue. Call PeekDataLength to get the length of the data to be dequeued.
    /// </param>
    /// <param name="objData">The optional user object data in the message.</param>
    /// <returns>The length of the peeked data in the buffer. -1 if no message with variable-length data or custom data is available.</returns>
    public unsafe int Peek(byte[] buffer, out object objData) {
        // fixed yields a null pointer for an empty array, so an empty array is rejected here.
        if (buffer == null || buffer.Length == 0) {
            objData = null;
            return -1;
        }
        fixed (byte* pBuffer = buffer) {
            return Peek(pBuffer, buffer.Length, out objData);
        }
    }

    /// <summary>
    /// Peeks at the data of the oldest queued message with available variable-length queue data in the queue.
    /// If there are no available messages with available variable-length queue data in the queue, -1 is returned.
    /// If there are no available messages in the queue, -1 is returned.
    /// </summary>
    /// <param name="buffer">
    /// The array to copy the variable-length data into. It must be at least the length of the variable-length data of the oldest message in the queue. Call PeekDataLength to get the length of the data to be dequeued.
    /// </param>
    /// <returns>The length of the peeked data in the buffer. -1 if no message with variable-length data or custom data is available.</returns>
    public int Peek(byte[] buffer) {
        object d;
        return Peek(buffer, out d);
    }

    #endregion

    #region Public Methods - Other

    /// <summary>
    /// Clears the buffer and queue of all data.
    /// </summary>
    public void Clear() {
        // The buffer is reset first. Then every queued entry is returned with its object passed to
        // the lost-data delegate, since none of them will reach a caller.
        _buffer.Clear();

        // This leaves the queue empty and every entry back in the pool.
        while (_queue.Count > 0) {
            var entry = _queue.Dequeue();
            ReturnEntry(entry, true);
        }
    }

    /// <summary>
    /// Swaps the buffers, entry pools and queues of two message queues.
    /// </summary>
    /// <param name="a">The first queue.</param>
    /// <param name="b">The second queue.</param>
    /// <returns>True if the contents were swapped. False if either queue is null.</returns>
    public static bool SwapContents(ByteMessageQueue a, ByteMessageQueue b) {
        if (a == null || b == null) return false;
        // Only the buffer, pool and queue move. Each instance keeps its own lost-data delegate and
        // disposed flag, so discarded objects from the swapped-in contents go to this instance's
        // delegate.
        MiscTools.Swap<RingBuffer>(ref a._buffer, ref b._buffer);
        MiscTools.Swap<ObjectPool<QueuedMessage>>(ref a._entryPool, ref b._entryPool);
        // All three must be swapped together. Queued entries hold offsets into their own ring
        // buffer and must be returned to the pool they came from.
        MiscTools.Swap<Queue<QueuedMessage>>(ref a._queue, ref b._queue);
        return true;
    }

    #endregion

    #region Private Methods

    // If null is returned, the queue was emptied of entries with valid data
    private QueuedMessage GetOldestValidEntry(bool dequeue) {
        while (_queue.Count > 0) {
            var entry = dequeue ? _queue.Dequeue() : _queue.Peek();

            // Validate entry to make sure it's still available in the queue
            if (_buffer.IsValid(entry.Offset, entry.Checksum)) {
                return entry;
            }

            // Clear stale entries
            if (!dequeue) entry = _queue.Dequeue(); // entry is in peek, so remove it
            ReturnEntry(entry, true);
        }
        return null;
    }

    private bool HasValidEntry() {
        return GetOldestValidEntry(false) != null;
    }

    /// <summary>
    /// disposeCustomData is true only when a message is discarded without reaching a caller. The
    /// delegate runs only if one was supplied and the entry carries a non-null object.
    /// </summary>
    private void ReturnEntry(QueuedMessage entry, bool disposeCustomData) {
        if (entry == null) return;
        if (disposeCustomData && _lostCustomDataDisposalDelegate != null && entry.Data != null) _lostCustomDataDisposalDelegate(entry.Data);
        _entryPool.Return(entry);
    }
    
    #endregion

    #region IDisposable

    public void Dispose() {
        DisposeCore(true);
        // Dispose has already released everything the finalizer would, so the finalizer is not
        // needed.
        GC.SuppressFinalize(this); // prevent call to finalizer since we're already disposing
    }

    /// <summary>
    /// Runs only if Dispose was never called.
    /// </summary>
    ~ByteMessageQueue() { // finalizer
        DisposeCore(false);
	}

	/// <summary>
	/// The _disposed guard makes repeated calls a no-op.
	/// </summary>
	protected void DisposeCore(bool disposing) {
        if (_disposed) return;

        // If disposing is true this method is being called from explicity Dispose or using...
        // If disposing is false, this method is being called from the finalizer.

        if (disposing) {
            // Dispose managed objects

            Clear();

            // Clear runs before this, so queued entries are returned and lost objects are disposed
            // while the buffer still exists.
            if (_buffer != null) _buffer.Dispose();
        }

        // On the finalizer path (disposing is false) only the flag is set. Managed objects are not
        // touched because they may already have been finalized.
        _disposed = true;
	}
    
    private bool _disposed;

    #endregion

    #region Classes

    /// <summary>
    /// A pooled record for one message. Offset and Checksum are checked against the ring buffer
    /// before every read. Data is the optional object, owned by the queue until it is dequeued or
    /// handed to the lost-data delegate.
    /// </summary>
    private class QueuedMessage {
        public int Offset;
        public int Length;
        public uint Checksum;
        public object Data;

        public QueuedMessage() {
        }

        /// <summary>
        /// Overwrites every field, so leftover values from a previous use cannot leak into a new
        /// message.
        /// </summary>
        public void Set(int offset, int length, uint checksum, object data) {
            Offset = offset;
            Length = length;
            Checksum = checksum;
            Data = data;
        }

        /// <summary>
        /// Dropping the reference lets a pooled entry stop keeping the object alive.
        /// </summary>
        public void ClearData() {
            Data = null;
        }
    }

    #endregion
}
