/// <summary>
/// An internal class for reading data from elements in the report of a device.
/// </summary>
abstract class HidControllerElement
{
    // Identifiers
    /// <summary>
    /// The usage page identifying this element.
    /// </summary>
    public readonly ushort UsagePage;
    /// <summary>
    /// The usage identifying this element within the usage page.
    /// </summary>
    public readonly ushort Usage;

    // Data
    /// <summary>
    /// The data index of this element.
    /// </summary>
    public readonly int DataIndex;
    /// <summary>
    /// The size in bits of this element's value.
    /// </summary>
    public readonly int BitSize;
    /// <summary>
    /// Report ID.
    /// </summary>
    public readonly byte ReportId;

    /// <summary>
    /// Derived elements reset their own value state here.
    /// </summary>
    public abstract void Clear();

    /// <summary>
    /// Constructor
    /// </summary>
    public HidControllerElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize)
    {
        ReportId = reportId;
        UsagePage = usagePage;
        // Usage page and usage together identify the element; the same usage number means
        // different things on different pages.
        Usage = usage;
        DataIndex = dataIndex;
        BitSize = bitSize;
    }
}
