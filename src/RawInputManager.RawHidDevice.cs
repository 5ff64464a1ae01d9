internal partial class RawInputManager
{
    internal partial class RawHidDevice
    {
        /// <summary>
        /// Reads the product string like ReadManufacturer reads the manufacturer: the buffer holds
        /// MaxStringLength bytes, and a temporary handle is opened when the device is not open.
        /// </summary>
        public bool ReadProductName(out byte[] data)
        {
            if (this.isRawInputOnly)
            {
                data = null;
                return false;
            }
            data = new byte[MaxStringLength];
            System.IntPtr deviceHandle = System.IntPtr.Zero;
            bool success = false;
            try
            {
                try
                {
                    if (this.IsOpen)
                    {
                        deviceHandle = this.Handle;
                    }
                    else
                    {
                        deviceHandle = DeviceCapabilities2.OpenHandle(this.devicePath, 0u);
                        if (deviceHandle.ToInt32() == -1)
                        {
                            return false;
                        }
                    }
                    System.Runtime.InteropServices.GCHandle pinned = System.Runtime.InteropServices.GCHandle.Alloc(data, System.Runtime.InteropServices.GCHandleType.Pinned);
                    success = HidCapsSource.GetProductString(deviceHandle, pinned.AddrOfPinnedObject(), data.Length);
                    pinned.Free();
                }
                catch (System.Exception ex)
                {
                    throw new System.Exception(string.Format("Error accessing HID device '{0}'.", this.devicePath), ex);
                }
            }
            finally
            {
                if (!this.IsOpen && deviceHandle.ToInt32() != -1)
                {
                    DeviceCapabilities2.CloseHandle(deviceHandle);
                }
            }
            return success;
        }
    }
}
