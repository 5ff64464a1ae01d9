/*
 * A fixed-capacity byte ring over unmanaged storage. A write never blocks: when it passes the read
 * position, the oldest bytes are overwritten and reading resumes at the oldest surviving byte.
 * Each Write and Read copies in at most two pieces, first from the current position toward the end
 * of storage and then the rest from offset zero. FinishWrite or FinishRead then advances the
 * positions and dataSize, and writeAge counts how many times the write position has wrapped.
 */
using System;
using Rewired.Utils;
internal class RingBuffer : IDisposable {

	public RingBuffer(int capacity) {
		bufferCapacity = capacity;
		if (capacity <= 0) throw new System.ArgumentOutOfRangeException("sizeInBytes");
		buffer = new UnmanagedBuffer(capacity);
	}

	/// <summary>
	/// bytesRead and dataAge report the write position and wrap count from before this write, even
	/// when nothing is written.
	/// </summary>
	public unsafe int Write(byte* arr, int bufferSize, int maxRead, out int bytesRead, out uint dataAge) {
		bytesRead = (int)writePosition;
		dataAge = writeAge;
		if (arr == null || bufferSize <= 0 || maxRead <= 0) return 0;
		if (maxRead > bufferSize) maxRead = bufferSize;
		// A return shorter than maxRead is taken as reaching the end of storage, and the remainder
		// is copied from offset zero. With capacity 8, position 6 and 5 bytes, 2 bytes land at
		// 6..7 and 3 at 0..2.
		int readThisTime = buffer.WriteFrom(arr, bufferSize, maxRead, (int)writePosition, 0);
		if (readThisTime == 0) return 0;
		if (readThisTime < maxRead) {
			readThisTime += buffer.WriteFrom(arr + readThisTime, bufferSize - readThisTime, maxRead - readThisTime, 0, 0);
		}
		FinishWrite(readThisTime);
		return readThisTime;
	}

	public unsafe int Write(byte[] arr, int maxRead, out int bytesRead, out uint dataAge) {
		if (arr == null || maxRead <= 0) {
			bytesRead = (int)writePosition;
			dataAge = writeAge;
			return 0;
		}
		fixed (byte* arrPtr = arr) {
			return Write(arrPtr, arr.Length, maxRead, out bytesRead, out dataAge);
		}
	}

	public int Write(byte[] arr, int maxRead) {
		int bytesRead;
		uint dataAge;
		return Write(arr, maxRead, out bytesRead, out dataAge);
	}

	public unsafe int Read(byte* arr, int bufferSize, int maxRead) {
		if (arr == null || bufferSize <= 0 || maxRead <= 0 || dataSize == 0) return 0;
		if (maxRead > bufferSize) maxRead = bufferSize;
		// Capping at dataSize keeps a read from passing the write position.
		if (maxRead > dataSize) maxRead = dataSize;
		int readThisTime = buffer.ReadInto(arr, bufferSize, maxRead, (int)readPosition, 0);
		if (readThisTime <= 0) return 0;
		if (readThisTime < maxRead) {
			readThisTime += buffer.ReadInto(arr + readThisTime, bufferSize - readThisTime, maxRead - readThisTime, 0, 0);
		}
		FinishRead(readThisTime);
		return readThisTime;
	}

	public unsafe int Read(byte[] arr, int maxRead) {
		if (arr == null || maxRead <= 0) return 0;
		fixed (byte* arrPtr = arr) {
			return Read(arrPtr, arr.Length, maxRead);
		}
	}

	// Finishes a write operation. This will tell the buffer the final length that was written. This is important since it will possibly move the start pointer and update the size variable.
	private void FinishWrite(int count) {
		if (count <= 0) return;
		int oldEndPos = (int)writePosition; 
		writePosition += count;
		bool lapped = false;
		// The cases split on where the write started relative to the read position. If it started
		// before, the write laps only if it ends past that position; ending exactly on it means
		// full. If it started after, it laps only if it wraps past. If equal, it laps if anything
		// was stored. With capacity 8, read 2, old write 6 and count 5, the write reaches 11,
		// 11-8=3 > 2, and reading moves to 3.
		if (oldEndPos < readPosition) {
			if (writePosition > readPosition) lapped = true;
		} else if (oldEndPos > readPosition) {
			if (writePosition - bufferCapacity > readPosition) lapped = true;
		} else {
			if (dataSize > 0) lapped = true;
		}
		if (lapped) {
			overrun = true;
			readPosition = writePosition;
			if (readPosition >= bufferCapacity) readPosition -= bufferCapacity;
		}
		if (writePosition >= bufferCapacity) {
			writePosition -= bufferCapacity;
			IncrementWriteAge();
		}
		// Clamped because after a lap the whole ring is stored: 6 stored plus 5 written gives 8.
		dataSize = (int)MathTools.Clamp((long)dataSize + (long)count, 0L, (long)bufferCapacity);
	}

	private void FinishRead(int count) {
		if (count <= 0) return;
		if (overrun) {
			overrun = false;
		}
		readPosition += count;
		if (readPosition >= bufferCapacity) {
			readPosition -= bufferCapacity;
		}
		long newSize = dataSize - count;
		dataSize = newSize < 0 ? 0 : (int)newSize;
	}

	private void IncrementWriteAge() {
		// Wraps to zero instead of overflowing.
		if (writeAge == uint.MaxValue) {
			writeAge = 0;
			return;
		}
		writeAge++;
	}

	public void Dispose() {
		Dispose3(true);
		System.GC.SuppressFinalize(this);
	}
	~RingBuffer() {
		Dispose3(false);
	}

    protected void Dispose3(bool disposing) {
		if (disposed) return;
        if (disposing) {
			if (buffer != null) buffer.Dispose();
        }
		disposed = true;
    }

	private readonly UnmanagedBuffer buffer;
	private readonly int bufferCapacity;
	private System.Int64 writePosition; // next write pos
	private System.Int64 readPosition; // next read pos
	private System.Int32 dataSize; // size
	private System.Boolean overrun;
	private System.UInt32 writeAge; // write age
	private System.Boolean disposed;
}
