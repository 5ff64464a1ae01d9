/// <summary>
/// Wraps one native value-capabilities record in a managed object whose properties cannot be set
/// from outside the class. The constructor copies each scalar field straight across. It then reads
/// the eight 16-bit slots of the record's shared range data and, depending on IsRange, fills either
/// the UsageRange (min/max pairs) or the IndexedUsage (single values plus reserved slots). Only the
/// chosen struct holds data, and the other keeps its default all-zero value. Describe and the
/// nested structs' Describe methods turn everything into newline-terminated "Name = value" lines
/// for diagnostics.
/// </summary>
internal class HidReportItem
{
	private ushort usagePage; // usUsagePage



	private byte reportId; // ReportID



	private bool isAlias; // IsAlias



	private ushort bitField; // BitField



	private ushort linkCollection; // LinkCollection



	private ushort linkUsage; // usLinkUsage



	private ushort linkUsagePage; // usLinkUsagePage



	private bool isRange; // IsRange



	private bool isStringRange; // IsStringRange



	private bool isDesignatorRange; // IsDesignatorRange



	private bool isAbsolute; // IsAbsolute



	private bool hasNull; // HasNull



	private byte reserved; // Reserved



	private ushort bitSize; // BitSize



	private ushort reportCount; // ReportCount



	/// <summary>
	/// Holds whatever array the record's Reserved2Items returns; Describe walks it by Length, so it
	/// must not be null when Describe runs.
	/// </summary>
	private ushort[] reserved2; // Reserved2



	private uint unitsExp; // UnitsExp



	private uint units; // Units



	private int logicalMin; // LogicalMin



	private int logicalMax; // LogicalMax



	private int physicalMin; // PhysicalMin



	private int physicalMax; // PhysicalMax



	/// <summary>
	/// Meaningful only when IsRange is true; otherwise left at its default, with every bound zero.
	/// </summary>
	private HidReportItem.UsageRange range; // Range



	/// <summary>
	/// Meaningful only when IsRange is false; otherwise left at its default, with every member
	/// zero.
	/// </summary>
	private HidReportItem.IndexedUsage notRange; // NotRange







	/// <summary>
	/// Expects caps.RangeData.UsageMaxUnion to have at least eight elements; indexing slots 0 to 7
	/// throws IndexOutOfRangeException if it is shorter.
	/// </summary>
	internal HidReportItem(HidNative.ValueCaps caps)
	{
		UsagePage = caps.UsagePage;

		ReportID = caps.ReportId;

		IsAlias = caps.IsAlias;

		BitField = caps.BitField;

		LinkCollection = caps.LinkCollection;

		LinkUsage = caps.LinkUsage;

		LinkUsagePage = caps.LinkUsagePage;



		IsRange = caps.IsRange;

		IsStringRange = caps.IsStringRange;

		IsDesignatorRange = caps.IsDesignatorRange;

		IsAbsolute = caps.IsAbsolute;

		HasNull = caps.HasNull;

		Reserved = caps.Reserved;

		BitSize = caps.BitSize;

		ReportCount = caps.ReportCount;

		Reserved2 = caps.Reserved2Items;

		UnitsExp = caps.UnitsExp;

		Units = caps.Units;

		LogicalMin = caps.LogicalMin;

		LogicalMax = caps.LogicalMax;

		PhysicalMin = caps.PhysicalMin;

		PhysicalMax = caps.PhysicalMax;



		// The same eight slots are read either way, and only their meaning changes. With IsRange,
		// they pair up as min/max: 0 and 1 usage, 2 and 3 string, 4 and 5 designator, 6 and 7 data
		// index. Without it, even slots carry the single usage, string, designator and data index,
		// and odd slots go to the reserved members.
		if (IsRange)
		{
			var rg =
				new UsageRange
				{
					UsageMin = caps.RangeData.UsageMaxUnion[0],
					UsageMax = caps.RangeData.UsageMaxUnion[1],
					StringMin = caps.RangeData.UsageMaxUnion[2],
					StringMax = caps.RangeData.UsageMaxUnion[3],
					DesignatorMin = caps.RangeData.UsageMaxUnion[4],
					DesignatorMax = caps.RangeData.UsageMaxUnion[5],
					DataIndexMin = caps.RangeData.UsageMaxUnion[6],
					DataIndexMax = caps.RangeData.UsageMaxUnion[7]
				};

			// Range and NotRange are structs, so their getters return copies; changes made to a
			// copy held in a local never reach this field.
			Range = rg;
		}
		else
		{
			var nrg =
				new IndexedUsage
				{
					Usage = caps.RangeData.UsageMaxUnion[0],
					Reserved1 = caps.RangeData.UsageMaxUnion[1],
					StringIndex = caps.RangeData.UsageMaxUnion[2],
					Reserved2 = caps.RangeData.UsageMaxUnion[3],
					DesignatorIndex = caps.RangeData.UsageMaxUnion[4],
					Reserved3 = caps.RangeData.UsageMaxUnion[5],
					DataIndex = caps.RangeData.UsageMaxUnion[6],
					Reserved4 = caps.RangeData.UsageMaxUnion[7]
				};

			NotRange = nrg;
		}
	}



	public ushort UsagePage
	{
		private set { usagePage = value; }
		get { return usagePage; }
	}



	public byte ReportID
	{
		private set { reportId = value; }
		get { return reportId; }
	}

	public bool IsAlias
	{
		private set { isAlias = value; }
		get { return isAlias; }
	}

	public ushort BitField
	{
		private set { bitField = value; }
		get { return bitField; }
	}

	public ushort LinkCollection
	{
		private set { linkCollection = value; }
		get { return linkCollection; }
	}

	public ushort LinkUsage
	{
		private set { linkUsage = value; }
		get { return linkUsage; }
	}

	public ushort LinkUsagePage
	{
		private set { linkUsagePage = value; }
		get { return linkUsagePage; }
	}



	public bool IsRange
	{
		private set { isRange = value; }
		get { return isRange; }
	}

	public bool IsStringRange
	{
		private set { isStringRange = value; }
		get { return isStringRange; }
	}

	public bool IsDesignatorRange
	{
		private set { isDesignatorRange = value; }
		get { return isDesignatorRange; }
	}

	public bool IsAbsolute
	{
		private set { isAbsolute = value; }
		get { return isAbsolute; }
	}

	public bool HasNull
	{
		private set { hasNull = value; }
		get { return hasNull; }
	}

	public byte Reserved
	{
		private set { reserved = value; }
		get { return reserved; }
	}

	public ushort BitSize
	{
		private set { bitSize = value; }
		get { return bitSize; }
	}

	public ushort ReportCount
	{
		private set { reportCount = value; }
		get { return reportCount; }
	}

	/// <summary>
	/// Returns the stored array itself, so a caller can alter its elements even though the setter
	/// is private.
	/// </summary>
	public ushort[] Reserved2
	{
		private set { reserved2 = value; }
		get { return reserved2; }
	}

	public uint UnitsExp
	{
		private set { unitsExp = value; }
		get { return unitsExp; }
	}

	public uint Units
	{
		private set { units = value; }
		get { return units; }
	}

	public int LogicalMin
	{
		private set { logicalMin = value; }
		get { return logicalMin; }
	}

	public int LogicalMax
	{
		private set { logicalMax = value; }
		get { return logicalMax; }
	}

	public int PhysicalMin
	{
		private set { physicalMin = value; }
		get { return physicalMin; }
	}

	public int PhysicalMax
	{
		private set { physicalMax = value; }
		get { return physicalMax; }
	}



	public UsageRange Range
	{
		private set { range = value; }
		get { return range; }
	}

	public IndexedUsage NotRange
	{
		private set { notRange = value; }
		get { return notRange; }
	}



	/// <summary>
	/// Builds the text by repeated concatenation, one line per property in declaration order, each
	/// ending in "\n" rather than the platform newline. Usage values get both decimal and unpadded
	/// lowercase hex, so a UsagePage of 12 prints as "UsagePage = 12 [0xc]".
	/// </summary>
	public string Describe()
	{
		string str = "";
		int    i;

		str += "UsagePage = " + UsagePage + " [0x" + UsagePage.ToString("x") + "]\n";
		str += "ReportID = " + ReportID + "\n";
		str += "IsAlias = " + IsAlias + "\n";
		str += "BitField = " + BitField + "\n";

		str += "LinkCollection = " + LinkCollection + "\n";
		str += "LinkUsage = " + LinkUsage + " [0x" + LinkUsage.ToString("x") + "]\n";
		str += "LinkUsagePage = " + LinkUsagePage + " [0x" + LinkUsagePage.ToString("x") + "]\n";

		str += "IsRange = " + IsRange + "\n";
		str += "IsStringRange = " + IsStringRange + "\n";
		str += "IsDesignatorRange = " + IsDesignatorRange + "\n";
		str += "IsAbsolute = " + IsAbsolute + "\n";
		str += "HasNull = " + HasNull + "\n";
		str += "Reserved = " + Reserved + "\n";
		str += "BitSize = " + BitSize + "\n";
		str += "ReportCount = " + ReportCount + "\n";

		// Writes one line per element, so an empty array adds nothing.
		for (i = 0; i < Reserved2.Length; ++i)
		{
			str += "Reserved2[" + i + "] = " + Reserved2[i] + "\n";
		}

		str += "UnitsExp = " + UnitsExp + "\n";
		str += "Units = " + Units + "\n";
		str += "LogicalMin = " + LogicalMin + "\n";
		str += "LogicalMax = " + LogicalMax + "\n";
		str += "PhysicalMin = " + PhysicalMin + "\n";
		str += "PhysicalMax = " + PhysicalMax + "\n";

		// Only the struct the constructor filled is printed, so its zeroed counterpart never
		// appears.
		if (IsRange)
			str += Range.Describe();
		else
			str += NotRange.Describe();

		return str;
	}







	/// <summary>
	/// Bounds of a usage range; the constructor fills them from consecutive slots, lower bound
	/// before upper.
	/// </summary>
	public struct UsageRange
	{
		private ushort usageMin;

		private ushort usageMax;



		private ushort stringMin;

		private ushort stringMax;



		private ushort designatorMin;

		private ushort designatorMax;



		private ushort dataIndexMin;

		private ushort dataIndexMax;



		/// <summary>
		/// Setters are internal, so code outside this assembly sees the bounds as read-only.
		/// </summary>
		public ushort UsageMin
		{
			internal set { usageMin = value; }
			get { return usageMin; }
		}

		public ushort UsageMax
		{
			internal set { usageMax = value; }
			get { return usageMax; }
		}



		public ushort StringMin
		{
			internal set { stringMin = value; }
			get { return stringMin; }
		}

		public ushort StringMax
		{
			internal set { stringMax = value; }
			get { return stringMax; }
		}



		public ushort DesignatorMin
		{
			internal set { designatorMin = value; }
			get { return designatorMin; }
		}

		public ushort DesignatorMax
		{
			internal set { designatorMax = value; }
			get { return designatorMax; }
		}



		public ushort DataIndexMin
		{
			internal set { dataIndexMin = value; }
			get { return dataIndexMin; }
		}

		public ushort DataIndexMax
		{
			internal set { dataIndexMax = value; }
			get { return dataIndexMax; }
		}



		/// <summary>
		/// Only the usage bounds get a hex form; the string, designator and data index bounds
		/// appear in decimal alone. For UsageMin 48 and UsageMax 50, the first lines are "UsageMin
		/// = 48 [0x30]" and "UsageMax = 50 [0x32]".
		/// </summary>
		public string Describe()
		{
			string str = "";

			str += "UsageMin = " + UsageMin + " [0x" + UsageMin.ToString("x") + "]\n";
			str += "UsageMax = " + UsageMax + " [0x" + UsageMax.ToString("x") + "]\n";

			str += "StringMin = " + StringMin + "\n";
			str += "StringMax = " + StringMax + "\n";

			str += "DesignatorMin = " + DesignatorMin + "\n";
			str += "DesignatorMax = " + DesignatorMax + "\n";

			str += "DataIndexMin = " + DataIndexMin + "\n";
			str += "DataIndexMax = " + DataIndexMax + "\n";

			return str;
		}
	}







	/// <summary>
	/// Single values for a capability that is not a range; each meaningful member is followed by a
	/// reserved member taken from the next slot.
	/// </summary>
	public struct IndexedUsage
	{
		private ushort usage;

		private ushort reserved1;



		private ushort stringIndex;

		private ushort reserved2;



		private ushort designatorIndex;

		private ushort reserved3;



		private ushort dataIndex;

		private ushort reserved4;



		public ushort Usage
		{
			internal set { usage = value; }
			get { return usage; }
		}

		public ushort Reserved1
		{
			internal set { reserved1 = value; }
			get { return reserved1; }
		}



		public ushort StringIndex
		{
			internal set { stringIndex = value; }
			get { return stringIndex; }
		}

		public ushort Reserved2
		{
			internal set { reserved2 = value; }
			get { return reserved2; }
		}



		public ushort DesignatorIndex
		{
			internal set { designatorIndex = value; }
			get { return designatorIndex; }
		}

		public ushort Reserved3
		{
			internal set { reserved3 = value; }
			get { return reserved3; }
		}



		public ushort DataIndex
		{
			internal set { dataIndex = value; }
			get { return dataIndex; }
		}

		public ushort Reserved4
		{
			internal set { reserved4 = value; }
			get { return reserved4; }
		}



		/// <summary>
		/// Usage gets decimal and hex. Reserved1 is written in hex only, leaving nothing between
		/// "=" and the bracket. The other reserved members print in decimal.
		/// </summary>
		public string Describe()
		{
			string str = "";

			str += "Usage = " + Usage + " [0x" + Usage.ToString("x") + "]\n";
			str += "Reserved1 =  [0x" + Reserved1.ToString("x") + "]\n";

			str += "StringIndex = " + StringIndex + "\n";
			str += "Reserved2 = " + Reserved2 + "\n";

			str += "DesignatorIndex = " + DesignatorIndex + "\n";
			str += "Reserved3 = " + Reserved3 + "\n";

			str += "DataIndex = " + DataIndex + "\n";
			str += "Reserved4 = " + Reserved4 + "\n";

			return str;
		}
	}
}
