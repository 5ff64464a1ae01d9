/// <summary>
/// Wraps a Devices.DeviceCapabilities value in an object whose values are fixed once the
/// constructor returns, because every setter is private. The constructor first copies each scalar
/// field through those setters, including IsRange. It then reads IsRange back to decide which of
/// the two nested channel structs to fill from the first eight entries of
/// caps.RangeData.UsageMaxUnion. Some values, such as IsAlias and BitField, are stored through
/// setter-only properties and have no getter on this class. The two channel structs hold the same
/// eight ushort slots and differ only in which channels expose a getter.
/// </summary>
internal class CapabilityProfile
{
    #region Data

    /// <summary>
    /// Each of these fields is backed by the property of the same name below and is written once by
    /// the constructor.
    /// </summary>
    private ushort usagePage;
    private byte reportId;
    private bool isAlias;
    private ushort bitField;
    private ushort linkCollection;
    private ushort linkUsage;
    private ushort linkUsagePage;

    private bool isRange;
    private bool isStringRange;
    private bool isDesignatorRange;
    private bool isAbsolute;
    private bool hasNull;
    private byte reserved;
    private ushort bitSize;
    private ushort reportCount;
    private ushort[] reserved2Items;
    private uint unitsExp;
    private uint units;
    private int logicalMin;
    private int logicalMax;
    private int physicalMin;
    private int physicalMax;

    /// <summary>
    /// The constructor assigns exactly one of these two, depending on IsRange.
    /// </summary>
    private PrimaryChannelSet primaryChannels;
    private SecondaryChannelSet secondaryChannels;

    #endregion

    #region Constructor

    internal CapabilityProfile(
        Devices.DeviceCapabilities caps)
    {
        this.UsagePage = caps.UsagePage;
        this.ReportId = caps.ReportId;
        this.IsAlias = caps.IsAlias;
        this.BitField = caps.BitField;
        this.LinkCollection = caps.LinkCollection;
        this.LinkUsage = caps.LinkUsage;
        this.LinkUsagePage = caps.LinkUsagePage;
        // IsRange is assigned here, before the if statement below reads it back through its
        // getter. If the branch ran before this line, it would see the default false and always
        // fill SecondaryChannels.
        this.IsRange = caps.IsRange;
        this.IsStringRange = caps.IsStringRange;
        this.IsDesignatorRange = caps.IsDesignatorRange;
        this.IsAbsolute = caps.IsAbsolute;
        this.HasNull = caps.HasNull;
        this.Reserved = caps.Reserved;
        this.BitSize = caps.BitSize;
        this.ReportCount = caps.ReportCount;
        // The array is stored exactly as caps supplies it.
        this.Reserved2Items = caps.Reserved2Items;
        this.UnitsExp = caps.UnitsExp;
        this.Units = caps.Units;
        // LogicalMin/LogicalMax and PhysicalMin/PhysicalMax are copied unchanged, and nothing here
        // checks that each minimum is at most its maximum.
        this.LogicalMin = caps.LogicalMin;
        this.LogicalMax = caps.LogicalMax;
        this.PhysicalMin = caps.PhysicalMin;
        this.PhysicalMax = caps.PhysicalMax;

        // Only one channel set is filled. The other keeps its default value, with all eight
        // channels at zero, so a reader must check IsRange before choosing PrimaryChannels or
        // SecondaryChannels.
        if (this.IsRange)
        {
            // A new struct starts with all eight channels at zero, and each assignment below
            // overwrites one of them.
            var descriptor = new PrimaryChannelSet();
            // UsageMaxUnion[i] goes to Channel i, so the source must supply at least indices 0
            // through 7. For example, entry 6 lands in Channel6.
            descriptor.Channel0 =
                    caps.RangeData.UsageMaxUnion[0];
            descriptor.Channel1 =
                    caps.RangeData.UsageMaxUnion[1];
            descriptor.Channel2 =
                    caps.RangeData.UsageMaxUnion[2];
            descriptor.Channel3 =
                    caps.RangeData.UsageMaxUnion[3];
            descriptor.Channel4 =
                    caps.RangeData.UsageMaxUnion[4];
            descriptor.Channel5 =
                    caps.RangeData.UsageMaxUnion[5];
            descriptor.Channel6 =
                    caps.RangeData.UsageMaxUnion[6];
            descriptor.Channel7 =
                    caps.RangeData.UsageMaxUnion[7];
            this.PrimaryChannels = descriptor;
        }
        else
        {
            // This branch reads the same eight source entries as the range branch. The only
            // difference for readers is which channels the struct later lets them read back.
            var descriptor = new SecondaryChannelSet();
            descriptor.Channel0 =
                    caps.RangeData.UsageMaxUnion[0];
            descriptor.Channel1 =
                    caps.RangeData.UsageMaxUnion[1];
            descriptor.Channel2 =
                    caps.RangeData.UsageMaxUnion[2];
            descriptor.Channel3 =
                    caps.RangeData.UsageMaxUnion[3];
            descriptor.Channel4 =
                    caps.RangeData.UsageMaxUnion[4];
            descriptor.Channel5 =
                    caps.RangeData.UsageMaxUnion[5];
            descriptor.Channel6 =
                    caps.RangeData.UsageMaxUnion[6];
            descriptor.Channel7 =
                    caps.RangeData.UsageMaxUnion[7];
            // As in the range branch, the struct is assigned only after all eight channels are
            // set, because later writes to the local copy would be lost.
            this.SecondaryChannels = descriptor;
        }
    }

    #endregion

    #region Public Properties

    /// <summary>
    /// Public getters paired with private setters make these values read-only from outside, and the
    /// constructor is the only writer.
    /// </summary>
    public ushort UsagePage
    {
        get { return this.usagePage; }
        private set { this.usagePage = value; }
    }

    public byte ReportId
    {
        get { return this.reportId; }
        private set { this.reportId = value; }
    }

    /// <summary>
    /// The value passed in is kept in isAlias, but no getter exposes it, either publicly or inside
    /// this class.
    /// </summary>
    private bool IsAlias
    {
        set { this.isAlias = value; }
    }

    /// <summary>
    /// Write-only like IsAlias, so bitField holds the copied value with no accessor to return it.
    /// </summary>
    private ushort BitField
    {
        set { this.bitField = value; }
    }

    public ushort LinkCollection
    {
        get { return this.linkCollection; }
        private set { this.linkCollection = value; }
    }

    private ushort LinkUsage
    {
        set { this.linkUsage = value; }
    }

    private ushort LinkUsagePage
    {
        set { this.linkUsagePage = value; }
    }

    public bool IsRange
    {
        get { return this.isRange; }
        private set { this.isRange = value; }
    }

    private bool IsStringRange
    {
        set { this.isStringRange = value; }
    }

    private bool IsDesignatorRange
    {
        set { this.isDesignatorRange = value; }
    }

    private bool IsAbsolute
    {
        set { this.isAbsolute = value; }
    }

    private bool HasNull
    {
        set { this.hasNull = value; }
    }

    private byte Reserved
    {
        set { this.reserved = value; }
    }

    public ushort BitSize
    {
        get { return this.bitSize; }
        private set { this.bitSize = value; }
    }

    public ushort ReportCount
    {
        get { return this.reportCount; }
        private set { this.reportCount = value; }
    }

    /// <summary>
    /// Write-only, so the array reference is held in reserved2Items without any way to read it
    /// through this property.
    /// </summary>
    private ushort[] Reserved2Items
    {
        set { this.reserved2Items = value; }
    }

    /// <summary>
    /// UnitsExp and Units are copied as raw uint values, and this class does not decode or scale
    /// them.
    /// </summary>
    public uint UnitsExp
    {
        get { return this.unitsExp; }
        private set { this.unitsExp = value; }
    }

    public uint Units
    {
        get { return this.units; }
        private set { this.units = value; }
    }

    public int LogicalMin
    {
        get { return this.logicalMin; }
        private set { this.logicalMin = value; }
    }

    public int LogicalMax
    {
        get { return this.logicalMax; }
        private set { this.logicalMax = value; }
    }

    public int PhysicalMin
    {
        get { return this.physicalMin; }
        private set { this.physicalMin = value; }
    }

    public int PhysicalMax
    {
        get { return this.physicalMax; }
        private set { this.physicalMax = value; }
    }

    /// <summary>
    /// This holds meaningful data only when IsRange is true. Otherwise every channel reads as
    /// zero.
    /// </summary>
    public PrimaryChannelSet PrimaryChannels
    {
        // Because the type is a struct, this getter returns a copy. Setting a channel on the
        // returned value, even from inside the assembly, leaves the profile's stored set
        // unchanged.
        get { return this.primaryChannels; }
        private set { this.primaryChannels = value; }
    }

    /// <summary>
    /// This holds meaningful data only when IsRange is false. Otherwise every channel reads as
    /// zero.
    /// </summary>
    public SecondaryChannelSet SecondaryChannels
    {
        // This is also a struct copy, so the stored SecondaryChannels can change only through the
        // private setter, which the constructor calls at most once.
        get { return this.secondaryChannels; }
        private set { this.secondaryChannels = value; }
    }

    #endregion

    #region Nested Types

    /// <summary>
    /// This is the channel layout used for range capabilities. Channels 0, 1, 6 and 7 can be
    /// read. Channels 2 through 5 can only be set, since they have no getter.
    /// </summary>
    public struct PrimaryChannelSet
    {
        #region Data

        /// <summary>
        /// All eight slots are stored even though only four can be read back. Channels 2 through 5
        /// keep whatever was last set, which is zero on a fresh struct.
        /// </summary>
        private ushort channel0;
        private ushort channel1;
        private ushort channel2;
        private ushort channel3;
        private ushort channel4;
        private ushort channel5;
        private ushort channel6;
        private ushort channel7;

        #endregion

        #region Public Properties

        /// <summary>
        /// Internal setters let code in this assembly fill a local copy, as the constructor does,
        /// while outside callers can only read.
        /// </summary>
        public ushort Channel0
        {
            get { return this.channel0; }
            internal set { this.channel0 = value; }
        }

        public ushort Channel1
        {
            get { return this.channel1; }
            internal set { this.channel1 = value; }
        }

        /// <summary>
        /// There is no getter, so once set, this channel cannot be read through the struct's
        /// properties.
        /// </summary>
        internal ushort Channel2
        {
            set { this.channel2 = value; }
        }

        internal ushort Channel3
        {
            set { this.channel3 = value; }
        }

        internal ushort Channel4
        {
            set { this.channel4 = value; }
        }

        internal ushort Channel5
        {
            set { this.channel5 = value; }
        }

        public ushort Channel6
        {
            get { return this.channel6; }
            internal set { this.channel6 = value; }
        }

        public ushort Channel7
        {
            get { return this.channel7; }
            internal set { this.channel7 = value; }
        }

        #endregion
    }

    /// <summary>
    /// This is the channel layout used when range capabilities are absent. Only channels 0 and 6
    /// can be read, and the rest can only be set.
    /// </summary>
    public struct SecondaryChannelSet
    {
        #region Data

        /// <summary>
        /// This is the same eight-slot layout as PrimaryChannelSet, filled from the same source
        /// indices when IsRange is false.
        /// </summary>
        private ushort channel0;
        private ushort channel1;
        private ushort channel2;
        private ushort channel3;
        private ushort channel4;
        private ushort channel5;
        private ushort channel6;
        private ushort channel7;

        #endregion

        #region Public Properties

        public ushort Channel0
        {
            get { return this.channel0; }
            internal set { this.channel0 = value; }
        }

        /// <summary>
        /// Unlike PrimaryChannelSet.Channel1, this slot has only a setter, so a non-range profile
        /// cannot report channel 1.
        /// </summary>
        internal ushort Channel1
        {
            set { this.channel1 = value; }
        }

        internal ushort Channel2
        {
            set { this.channel2 = value; }
        }

        internal ushort Channel3
        {
            set { this.channel3 = value; }
        }

        internal ushort Channel4
        {
            set { this.channel4 = value; }
        }

        internal ushort Channel5
        {
            set { this.channel5 = value; }
        }

        /// <summary>
        /// This is readable, as in PrimaryChannelSet. Channel 0 and channel 6 are the only slots
        /// both structs expose.
        /// </summary>
        public ushort Channel6
        {
            get { return this.channel6; }
            internal set { this.channel6 = value; }
        }

        /// <summary>
        /// This is setter-only here, whereas PrimaryChannelSet.Channel7 has a public getter.
        /// </summary>
        internal ushort Channel7
        {
            set { this.channel7 = value; }
        }

        #endregion
    }

    #endregion
}
