using System;
using UnityEngine;

// ReSharper disable once CheckNamespace
// ReSharper disable InconsistentNaming
// ReSharper disable UnusedMember.Local
// ReSharper disable UnassignedField.Local
internal class HidValueCaps {
		// Fields
		private ushort usagePage; //USAGE - The Usage Page for this Usage.
		private byte reportID; //BYTE - The report ID for the report containing this usage.
		private bool isAlias; //BOOLEAN - If TRUE, this usage is aliasing the usage specified by the previous array element.
		private ushort bitField; //USHORT - The bit field associated with this Usage. For more information see Remarks.
		private ushort linkCollection; //USHORT - The link collection that this usage lies in.
		private ushort linkUsage; //USAGE - The usage describing this link collection.
		private ushort linkUsagePage; //USAGE - The top-level collection Usage Page for the link collection.
		private bool isRange; //BOOLEAN - If TRUE, this structure is followed by a RANGE structure.
		private bool isStringRange; //BOOLEAN - If TRUE, the range is a string range. 
		private bool isDesignatorRange; //BOOLEAN - If TRUE, the range is a physical designator range.
		private bool isAbsolute; //BOOLEAN - If TRUE, this item has a physical value.
		private uint[] reserved; //ULONG - Reserved for internal HIDCLASS use.

		// xxxRange 
		private UsageRangeCaps range; //RANGE - A range structure that describes the usages when isRange is true
		// xxxNotRange
		private SingleUsageCaps notRange; //NOTRANGE - A range structure that describes the usages when isRange is false

		// Constructors
		internal HidValueCaps(HidNative.NativeValueCaps caps) {
			// Every property has a private setter, so all values are fixed here once construction
			// completes.
			this.UsagePage = caps.usagePage;
			this.ReportID = caps.reportID;
			this.IsAlias = caps.isAlias;

			this.BitField = caps.bitField;
			this.LinkCollection = caps.linkCollection;
			this.LinkUsage = caps.linkUsage;

			this.LinkUsagePage = caps.linkUsagePage;
			this.IsRange = caps.isRange;
			this.IsStringRange = caps.isStringRange;

			this.IsDesignatorRange = caps.isDesignatorRange;
			this.IsAbsolute = caps.isAbsolute;

			// This assigns the array reference, so Reserved and caps.reserved point to the same
			// array.
			this.Reserved = caps.reserved;

			// Only one of Range or NotRange is filled, chosen by IsRange; the other keeps its
			// default value with every field zero. Callers must check IsRange before reading
			// either one.
			if (this.IsRange) {
				// The union holds eight ushort slots that are read in a fixed order: usage,
				// string, designator, data index, each as a min and max pair. For example, slots 6
				// and 7 become DataIndexMin and DataIndexMax.
				UsageRangeCaps r = new UsageRangeCaps {
											UsageMin = caps.union.Range[0],
											UsageMax = caps.union.Range[1],
											StringMin = caps.union.Range[2],
											StringMax = caps.union.Range[3],
											DesignatorMin = caps.union.Range[4],
											DesignatorMax = caps.union.Range[5],
											DataIndexMin = caps.union.Range[6],
											DataIndexMax = caps.union.Range[7]
										};
				this.Range = r;
			} else {
				// The slots are read the same way as in the range case. The even slots, 0, 2, 4
				// and 6, hold the single values, and the odd slots, which hold the max values in a
				// range, land in Reserved1 to Reserved4.
				SingleUsageCaps nr = new SingleUsageCaps {
				                                       Usage = caps.union.Range[0],
				                                       Reserved1 = caps.union.Range[1],
				                                       StringIndex = caps.union.Range[2],
				                                       Reserved2 = caps.union.Range[3],
				                                       DesignatorIndex = caps.union.Range[4],
				                                       Reserved3 = caps.union.Range[5],
				                                       DataIndex = caps.union.Range[6],
				                                       Reserved4 = caps.union.Range[7]
				                                    };
				this.NotRange = nr;
			}
		}

		// Properties
		public ushort UsagePage {
			get { return this.usagePage; }
			private set { this.usagePage = value; }
		}

		public byte ReportID {
			get { return this.reportID; }
			private set { this.reportID = value; }
		}

		public bool IsAlias {
			get { return this.isAlias; }
			private set { this.isAlias = value; }
		}

		public ushort BitField {
			get { return this.bitField; }
			private set { this.bitField = value; }
		}

		public ushort LinkCollection {
			get { return this.linkCollection; }
			private set { this.linkCollection = value; }
		}

		public ushort LinkUsage {
			get { return this.linkUsage; }
			private set { this.linkUsage = value; }
		}

		public ushort LinkUsagePage {
			get { return this.linkUsagePage; }
			private set { this.linkUsagePage = value; }
		}

		/// <summary>
		/// IsRange decides which of Range or NotRange holds data, both here and in
		/// DescribeContents.
		/// </summary>
		public bool IsRange {
			get { return this.isRange; }
			private set { this.isRange = value; }
		}

		public bool IsStringRange {
			get { return this.isStringRange; }
			private set { this.isStringRange = value; }
		}

		public bool IsDesignatorRange {
			get { return this.isDesignatorRange; }
			private set { this.isDesignatorRange = value; }
		}

		public bool IsAbsolute {
			get { return this.isAbsolute; }
			private set { this.isAbsolute = value; }
		}

		/// <summary>
		/// The getter returns the stored array itself, so a caller can change its elements even
		/// though the setter is private.
		/// </summary>
		public uint[] Reserved {
			get { return this.reserved; }
			private set { this.reserved = value; }
		}

		public UsageRangeCaps Range {
			get { return this.range; }
			private set { this.range = value; }
		}

		public SingleUsageCaps NotRange {
			get { return this.notRange; }
			private set { this.notRange = value; }
		}

		// String Representation
		public string DescribeContents() {
			// The text uses one "Name = value" line per field, each ending in "\n", so it can be
			// logged or compared line by line.
			string s = "";
			// Each usage value is written in decimal and again as unpadded lowercase hex. For
			// example, 258 gives "258 [0x102]".
			s += "UsagePage = " + this.UsagePage + " [0x" + this.UsagePage.ToString("x") + "]\n";
			s += "ReportID = " + this.ReportID + "\n";
			s += "IsAlias = " + this.IsAlias + "\n";
			s += "BitField = " + this.BitField + "\n";
			s += "LinkCollection = " + this.LinkCollection + "\n";
			// This line uses the same decimal and hex form as UsagePage.
			s += "LinkUsage = " + this.LinkUsage + " [0x" + this.LinkUsage.ToString("x") + "]\n";
			s += "LinkUsagePage = " + this.LinkUsagePage + " [0x" + this.LinkUsagePage.ToString("x") + "]\n";
			s += "IsRange = " + this.IsRange + "\n";
			s += "IsStringRange = " + this.IsStringRange + "\n";
			s += "IsDesignatorRange = " + this.IsDesignatorRange + "\n";
			s += "IsAbsolute = " + this.IsAbsolute + "\n";
			// Reserved must be non-null here, or the loop throws a NullReferenceException. An
			// empty array adds no lines.
			for (int i = 0; i < this.Reserved.Length; i++) s += "Reserved[" + i + "] = " + this.Reserved[i] + "\n";
			// Only the variant selected by IsRange is printed, because the unselected struct holds
			// zeros rather than device data.
			if (this.IsRange) s += this.Range.DescribeContents(); else s += this.NotRange.DescribeContents();
			return s;
		}

		// Structures

		// Range Struct
		public struct UsageRangeCaps {
			// Fields
			private ushort usageMin; //USAGE - The usage at the lower bound of the range.
			private ushort usageMax; //USAGE - The usage at the upper bound of the range.
			private ushort stringMin; //USHORT - The string index for the first Usage of the array. 
			private ushort stringMax; //USHORT - The string index for the last Usage of the array. 
			private ushort designatorMin; //USHORT - The set designator for the first Usage of the array.
			private ushort designatorMax; //USHORT - The set designator for the last Usage of the array.
			private ushort dataIndexMin; //USHORT - The data index for the first Usage of the array. 
			private ushort dataIndexMax; //USHORT - The data index for the last Usage of the array. 

			// Properties
			public ushort UsageMin {
				get { return this.usageMin; }
				internal set { this.usageMin = value; }
			}

			public ushort UsageMax {
				get { return this.usageMax; }
				internal set { this.usageMax = value; }
			}

			public ushort StringMin {
				get { return this.stringMin; }
				internal set { this.stringMin = value; }
			}

			public ushort StringMax {
				get { return this.stringMax; }
				internal set { this.stringMax = value; }
			}

			public ushort DesignatorMin {
				get { return this.designatorMin; }
				internal set { this.designatorMin = value; }
			}
			public ushort DesignatorMax {
				get { return this.designatorMax; }
				internal set { this.designatorMax = value; }
			}

			public ushort DataIndexMin {
				get { return this.dataIndexMin; }
				internal set { this.dataIndexMin = value; }
			}

			public ushort DataIndexMax {
				get { return this.dataIndexMax; }
				internal set { this.dataIndexMax = value; }
			}

			// String Representation
			public string DescribeContents() {
				string s = "";
				// UsageMin and UsageMax also get a hex form, while the index fields below are
				// written in decimal only.
				s += "UsageMin = " + this.UsageMin + " [0x" + this.UsageMin.ToString("x") + "]\n";
				s += "UsageMax = " + this.UsageMax + " [0x" + this.UsageMax.ToString("x") + "]\n";
				s += "StringMin = " + this.StringMin + "\n";
				s += "StringMax = " + this.StringMax + "\n";
				s += "DesignatorMin = " + this.DesignatorMin + "\n";
				s += "DesignatorMax = " + this.DesignatorMax + "\n";
				s += "DataIndexMin = " + this.DataIndexMin + "\n";
				s += "DataIndexMax = " + this.DataIndexMax + "\n";

				return s;
			}

		}

		// NotRange Struct
		public struct SingleUsageCaps {
			// Fields
			private ushort usage; //USAGE - This usage describes the contents of the control.
			private ushort reserved1; //USHORT - Reserved for internal HIDCLASS use.
			private ushort stringIndex; //USHORT - The index of the string descriptor for this data item.
			private ushort reserved2; //USHORT - Reserved for internal HIDCLASS use.
			private ushort designatorIndex; //USHORT - The index of the physical designator for this data item.
			private ushort reserved3; //USHORT - Reserved for internal HIDCLASS use.
			private ushort dataIndex; //USHORT - The index of the array element that reports this element's value.
			private ushort reserved4; //USHORT - Reserved for internal HIDCLASS use.

			// Properties
			public ushort Usage {
				get { return this.usage; }
				internal set { this.usage = value; }
			}

			public ushort Reserved1 {
				get { return this.reserved1; }
				internal set { this.reserved1 = value; }
			}

			public ushort StringIndex {
				get { return this.stringIndex; }
				internal set { this.stringIndex = value; }
			}

			public ushort Reserved2 {
				get { return this.reserved2; }
				internal set { this.reserved2 = value; }
			}
			public ushort DesignatorIndex {
				get { return this.designatorIndex; }
				internal set { this.designatorIndex = value; }
			}

			public ushort Reserved3 {
				get { return this.reserved3; }
				internal set { this.reserved3 = value; }
			}

			public ushort DataIndex {
				get { return this.dataIndex; }
				internal set { this.dataIndex = value; }
			}

			public ushort Reserved4 {
				get { return this.reserved4; }
				internal set { this.reserved4 = value; }
			}

			// String Representation
			public string DescribeContents() {
				string s = "";
				// Only Usage and Reserved1 carry a hex form; the remaining fields are written in
				// decimal.
				s += "Usage = " + this.Usage + " [0x" + this.Usage.ToString("x") + "]\n";
				s += "Reserved1 = " + this.Reserved1 + "  [0x" + this.Reserved1.ToString("x") + "]\n";
				s += "StringIndex = " + this.StringIndex + "\n";
				s += "Reserved2 = " + this.Reserved2 + "\n";
				s += "DesignatorIndex = " + this.DesignatorIndex + "\n";
				s += "Reserved3 = " + this.Reserved3 + "\n";
				s += "DataIndex = " + this.DataIndex + "\n";
				s += "Reserved4 = " + this.Reserved4 + "\n";
				return s;
			}

		}
	}
