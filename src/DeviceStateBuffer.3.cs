/*
 * Allocates a native buffer sized as structSize times maxDevices, and keeps both factors readable
 * so the buffer can be split into per-device records.
 */
using Rewired;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

internal class DeviceStateBuffer : NativeBuffer {

		private int maxDevices;

		private int structSize;

		public int MaxDevices {
			get {
				return maxDevices;
			}
		}

		public int StructSize {
			get {
				return structSize;
			}
		}

		public DeviceStateBuffer(int structSize, int maxDevices)
			: base(structSize * maxDevices) {
			this.structSize = structSize;
			this.maxDevices = maxDevices;
		}
	}
