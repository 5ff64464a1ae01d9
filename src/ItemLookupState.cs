using System;
using Rewired.Libraries.SharpDX.RawInput;
using Rewired.Libraries.SharpDX.Windows.Forms;

internal class ItemLookupState : InputRecord
{
  public int ReportCount;
  public int ReportSize;
  public IntPtr device;
  public int DataSize;
  private ReportCollection.CollectionHandle collectionHandle;
  private ReportCollection collection;

  public IntPtr NativeHandle
  {
    get
    {
      if (collection == null) return IntPtr.Zero;
      return collection.GetDataPointer(collectionHandle);
    }
  }

  public bool TryCopyFrom(ref RawDeviceInfo info, ReportCollection reportCollection)
  {
    ReportCount = info.ReportCount;
    ReportSize = info.ReportSize;
    device = info.DeviceHandle;
    DataSize = info.DataSize;
    int sz = info.DataSize;
    // Descriptions longer than the collection's limit are rejected before any data is read.
    if (sz > reportCollection.maxBlockLength) return false;
    collection = reportCollection;
    if (!reportCollection.TryStoreCopy(info.ReportData, sz, out collectionHandle)) return false;
    AssignNextEventId();
    return true;
  }

  public bool TrySetCollection(ReportCollection newCollection)
  {
    if (newCollection != null && collection != null)
    {
      ReportCollection previous = collection;
      collection = newCollection;
      IntPtr pointer;
      // The stored data is copied from the previous collection into the new one. The handle is
      // replaced by the new collection's handle.
      if (previous.TryGetDataPointer(collectionHandle, out pointer) && newCollection.TryStoreCopy(pointer, collectionHandle.descriptionLength, out collectionHandle))
      {
        return true;
      }
    }
    // On any failure, including a null collection, the state is fully cleared so that NativeHandle
    // returns IntPtr.Zero.
    collection = null;
    collectionHandle = default(ReportCollection.CollectionHandle);
    return false;
  }

  public void Reset()
  {
    collection = null;
    collectionHandle = ReportCollection.CollectionHandle.Empty;
  }
}
