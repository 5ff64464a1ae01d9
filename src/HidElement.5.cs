/** \cond PRIVATE */
/// <include file='Documentation/CoreAPI.xml' path='CoreAPI/API[@name="HIDElement"]/Members/Member[@name="PublicClass"]/*' />
internal abstract class HidElement {

    /// <summary>
    /// The HID usage page for this element
    /// </summary>
    public readonly ushort UsagePage;

    /// <summary>
    /// The HID usage for this element
    /// </summary>
    public readonly ushort Usage;

    /// <summary>
    /// The data index of this element
    /// </summary>
    public readonly int DataIndex;

    /// <summary>
    /// The size of this element in bits
    /// </summary>
    public readonly int BitSize;

    /// <summary>
    /// The report ID for the report this element belongs to
    /// </summary>
    public readonly byte ReportId;

    /// <summary>
    /// Internal use only. Do not call directly.
    /// Clear Element state
    /// </summary>
    public abstract void Clear();

    /// <summary>
    /// The fields are readonly and set only here, so an element's report location, usage and size
    /// cannot change after it is built.
    /// </summary>
    public HidElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize) {
        ReportId = reportId;
        UsagePage = usagePage;
        Usage = usage;
        DataIndex = dataIndex;
        BitSize = bitSize;
    }
}
/** \endcond */
