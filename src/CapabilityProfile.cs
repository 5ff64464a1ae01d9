/// <summary>
/// This is a snapshot of device capabilities taken once at construction. All setters are private,
/// so the values never change after the constructor returns.
/// </summary>
internal class CapabilityProfile
{
    #region Data

    private ushort width;
    private byte depth;
    private bool isActive;
    private ushort version;
    private ushort height;
    private ushort format;
    private ushort flags;

    private bool isExtended;
    private bool isLooping;
    private bool isCompressed;
    private bool isInterleaved;
    private bool isSigned;
    private byte mode;
    private ushort quality;
    private ushort rank;
    private ushort[] offsets;
    private uint checksum;
    private uint frameSize;
    private int originX;
    private int originY;
    private int sampleCount;
    private int priority;

    private PrimaryChannelSet primaryChannels;
    private SecondaryChannelSet secondaryChannels;

    #endregion

    #region Constructor

    internal CapabilityProfile(
        Devices.DeviceCapabilities caps)
    {
        this.Width = caps.UsagePage;
        this.Depth = caps.ReportId;
        this.IsActive = caps.IsAlias;
        this.Version = caps.BitField;
        this.Height = caps.LinkCollection;
        this.Format = caps.LinkUsage;
        this.Flags = caps.LinkUsagePage;
        // This flag is assigned before the channel branch below reads it, so this line must stay
        // ahead of the if statement.
        this.IsExtended = caps.IsRange;
        this.IsLooping = caps.IsStringRange;
        this.IsCompressed = caps.IsDesignatorRange;
        this.IsInterleaved = caps.IsAbsolute;
        this.IsSigned = caps.HasNull;
        this.Mode = caps.Reserved;
        this.Quality = caps.BitSize;
        this.Rank = caps.ReportCount;
        // The array reference is stored as given. Changes made to that array after construction
        // are therefore seen through this field, and a null array is kept as null.
        this.Offsets = caps.Reserved2Items;
        this.Checksum = caps.UnitsExp;
        this.FrameSize = caps.Units;
        this.OriginX = caps.LogicalMin;
        this.OriginY = caps.LogicalMax;
        this.SampleCount = caps.PhysicalMin;
        this.Priority = caps.PhysicalMax;

        // Only one channel set is filled. The other keeps its default value, with all eight
        // channels at zero, so a reader must check IsExtended before choosing PrimaryChannels or
        // SecondaryChannels.
        if (this.IsExtended)
        {
            var descriptor = new PrimaryChannelSet();
            // The source channel array must hold at least eight entries. A shorter array throws
            // IndexOutOfRangeException partway through, and no profile is built.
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
            // PrimaryChannelSet is a struct, so it is copied here. Channels written to the local
            // descriptor after this assignment would not reach the profile.
            this.PrimaryChannels = descriptor;
        }
        else
        {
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
            // As in the extended branch, the struct is assigned only after all eight channels are
            // set, because later writes to the local copy would be lost.
            this.SecondaryChannels = descriptor;
        }
    }

    #endregion

    #region Public Properties

    public ushort Width
    {
        get { return this.width; }
        private set { this.width = value; }
    }

    public byte Depth
    {
        get { return this.depth; }
        private set { this.depth = value; }
    }

    /// <summary>
    /// Several copied values have only private setters and no getter. They are written once in the
    /// constructor and cannot be read from outside the class.
    /// </summary>
    private bool IsActive
    {
        set { this.isActive = value; }
    }

    private ushort Version
    {
        set { this.version = value; }
    }

    public ushort Height
    {
        get { return this.height; }
        private set { this.height = value; }
    }

    private ushort Format
    {
        set { this.format = value; }
    }

    private ushort Flags
    {
        set { this.flags = value; }
    }

    public bool IsExtended
    {
        get { return this.isExtended; }
        private set { this.isExtended = value; }
    }

    private bool IsLooping
    {
        set { this.isLooping = value; }
    }

    private bool IsCompressed
    {
        set { this.isCompressed = value; }
    }

    private bool IsInterleaved
    {
        set { this.isInterleaved = value; }
    }

    private bool IsSigned
    {
        set { this.isSigned = value; }
    }

    private byte Mode
    {
        set { this.mode = value; }
    }

    public ushort Quality
    {
        get { return this.quality; }
        private set { this.quality = value; }
    }

    public ushort Rank
    {
        get { return this.rank; }
        private set { this.rank = value; }
    }

    private ushort[] Offsets
    {
        set { this.offsets = value; }
    }

    public uint Checksum
    {
        get { return this.checksum; }
        private set { this.checksum = value; }
    }

    public uint FrameSize
    {
        get { return this.frameSize; }
        private set { this.frameSize = value; }
    }

    public int OriginX
    {
        get { return this.originX; }
        private set { this.originX = value; }
    }

    public int OriginY
    {
        get { return this.originY; }
        private set { this.originY = value; }
    }

    public int SampleCount
    {
        get { return this.sampleCount; }
        private set { this.sampleCount = value; }
    }

    public int Priority
    {
        get { return this.priority; }
        private set { this.priority = value; }
    }

    /// <summary>
    /// This holds meaningful data only when IsExtended is true. Otherwise every channel reads as
    /// zero.
    /// </summary>
    public PrimaryChannelSet PrimaryChannels
    {
        get { return this.primaryChannels; }
        private set { this.primaryChannels = value; }
    }

    /// <summary>
    /// This holds meaningful data only when IsExtended is false. Otherwise every channel reads as
    /// zero.
    /// </summary>
    public SecondaryChannelSet SecondaryChannels
    {
        get { return this.secondaryChannels; }
        private set { this.secondaryChannels = value; }
    }

    #endregion

    #region Nested Types

    /// <summary>
    /// This is the channel layout used for extended capabilities. Channels 0, 1, 6 and 7 can be
    /// read. Channels 2 through 5 can only be set, since they have no getter.
    /// </summary>
    public struct PrimaryChannelSet
    {
        #region Data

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

        public ushort Channel1
        {
            get { return this.channel1; }
            internal set { this.channel1 = value; }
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
    /// This is the channel layout used when extended capabilities are absent. Only channels 0 and 6
    /// can be read, and the rest can only be set.
    /// </summary>
    public struct SecondaryChannelSet
    {
        #region Data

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

        public ushort Channel6
        {
            get { return this.channel6; }
            internal set { this.channel6 = value; }
        }

        internal ushort Channel7
        {
            set { this.channel7 = value; }
        }

        #endregion
    }

    #endregion
}
