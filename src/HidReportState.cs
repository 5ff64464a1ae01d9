/// <summary>
/// Holds the latest HID report for one data item and tracks which element of a HidCollection it
/// resolves to. Bind fills it from a report, ChangeCollection re-resolves it against another
/// collection, and Reset detaches it. Pointer reads through the current collection, or is zero when
/// none is set.
/// </summary>
internal class HidReportState : InputEventBase {

    public int UsagePage;
    public int Usage;
    public nint DeviceHandle;
    public int ItemIndex;

    private HidCollection.ElementKind elementKind;
    private HidCollection currentCollection;

    public nint Pointer {
        get {
            if (currentCollection == null) {
                return System.IntPtr.Zero;
            }
            return currentCollection.GetPointer(elementKind);
        }
    }

    public bool Bind(ref RawReportData report, HidCollection collection) {
        UsagePage = report.UsagePage;
        Usage = report.Usage;
        DeviceHandle = report.DeviceHandle;
        int dataIndex = report.DataIndex;
        ItemIndex = dataIndex;
        // An out-of-range index fails before the collection is stored, whereas a failed element
        // lookup below leaves the collection stored.
        if (dataIndex > collection.MaxDataIndex) return false;
        currentCollection = collection;
        if (!collection.TryGetElement(report.CollectionPointer, dataIndex, out elementKind)) return false;
        OnUpdated();
        return true;
    }

    public bool ChangeCollection(HidCollection newCollection) {
        if (newCollection != null && currentCollection != null) {
            var oldCollection = currentCollection;
            currentCollection = newCollection;
            nint pointer;
            // Re-resolves the element using the old collection's pointer for it and its DataIndex;
            // a null collection or any failed lookup clears the binding.
            if (oldCollection.TryGetCollectionPointer(elementKind, out pointer) &&
                newCollection.TryGetElement(pointer, elementKind.DataIndex, out elementKind)) {
                return true;
            }
        }
        currentCollection = null;
        elementKind = new HidCollection.ElementKind();
        return false;
    }

    public void Reset() {
        currentCollection = null;
        elementKind = HidCollection.ElementKind.None;
    }
}
