using System;
using Rewired.HID;

    // Represents any HID input element, which contains report, usage, value, and normalization data
    // for a single HID control, like a button or axis
    internal abstract class HidElement {

        /// <summary>
        /// These fields are readonly and set once in the constructor, so an element's report and
        /// usage identity never change after creation.
        /// </summary>
        public readonly byte ReportId; // report id of the value
        public readonly ushort UsagePage; // usage page constant of the usage for this value
        public readonly ushort Usage; // usage constant for the usage of this value
        public readonly int DataIndex; // contains array data - used for byte array buffer cache
        public readonly int BitSize; // size of the value in bits
            
        /// <summary>
        /// Each element kind defines what its cleared state is.
        /// </summary>
        public abstract void Clear();

public HidElement(
                byte reportId,
                UInt16 usagePage,
                UInt16 usage,
                Int32 dataIndex,
                Int32 bitSize) {

                this.ReportId = reportId;
this.UsagePage = usagePage;
this.Usage = usage;
DataIndex = dataIndex;
BitSize = bitSize;
            }}
