/// <summary>
/// Converts a managed record (an identifier, a text and an optional provider) into a flat
/// Descriptor struct. WriteTo copies the layout size and identifier into the descriptor. When a
/// provider is set, it also allocates an unmanaged block holding the provider's ProviderData. It
/// then copies the text as ANSI bytes into the struct's 260-byte inline buffer, ending with a zero
/// terminator. Create gives an empty descriptor whose Size already matches the struct, and Release
/// frees the provider block that WriteTo stored in BufferHandle. WriteTo frees its temporary ANSI
/// copy of the text itself, so of the memory it allocates, only BufferHandle outlives the call.
/// </summary>
internal class NativeRecord
{

    /// <summary>
    /// Flat value layout filled by WriteTo. Its fields sit in declaration order, the default
    /// sequential layout for C# structs, and the text copy relies on that order when it treats
    /// TextBuffer000 onward as one contiguous run of bytes.
    /// </summary>
    internal struct Descriptor
    {
        /// <summary>
        /// Byte size of the whole struct, set by Create from sizeof(Descriptor) and by WriteTo from
        /// LayoutSize. In a 64-bit process that is 296: 4 for Size, 16 for Id, 4 of padding, 8 for
        /// the pointer, 260 text bytes and 4 trailing padding.
        /// </summary>
        public int Size;
        public System.Guid Id;
        /// <summary>
        /// Unmanaged block holding one ProviderData written by WriteTo, or zero when no provider
        /// was set; the descriptor owns it and Release frees it.
        /// </summary>
        public System.IntPtr BufferHandle;
        /// <summary>
        /// TextBuffer000 through TextBuffer259 are 260 separate byte fields that act as one inline
        /// array. WriteTo pins the first one and writes through its address, so these fields must
        /// stay adjacent and their count must match the 260 used in WriteTo.
        /// </summary>
        public byte TextBuffer000;
        public byte TextBuffer001;
        public byte TextBuffer002;
        public byte TextBuffer003;
        public byte TextBuffer004;
        public byte TextBuffer005;
        public byte TextBuffer006;
        public byte TextBuffer007;
        public byte TextBuffer008;
        public byte TextBuffer009;
        public byte TextBuffer010;
        public byte TextBuffer011;
        public byte TextBuffer012;
        public byte TextBuffer013;
        public byte TextBuffer014;
        public byte TextBuffer015;
        public byte TextBuffer016;
        public byte TextBuffer017;
        public byte TextBuffer018;
        public byte TextBuffer019;
        public byte TextBuffer020;
        public byte TextBuffer021;
        public byte TextBuffer022;
        public byte TextBuffer023;
        public byte TextBuffer024;
        public byte TextBuffer025;
        public byte TextBuffer026;
        public byte TextBuffer027;
        public byte TextBuffer028;
        public byte TextBuffer029;
        public byte TextBuffer030;
        public byte TextBuffer031;
        public byte TextBuffer032;
        public byte TextBuffer033;
        public byte TextBuffer034;
        public byte TextBuffer035;
        public byte TextBuffer036;
        public byte TextBuffer037;
        public byte TextBuffer038;
        public byte TextBuffer039;
        public byte TextBuffer040;
        public byte TextBuffer041;
        public byte TextBuffer042;
        public byte TextBuffer043;
        public byte TextBuffer044;
        public byte TextBuffer045;
        public byte TextBuffer046;
        public byte TextBuffer047;
        public byte TextBuffer048;
        public byte TextBuffer049;
        public byte TextBuffer050;
        public byte TextBuffer051;
        public byte TextBuffer052;
        public byte TextBuffer053;
        public byte TextBuffer054;
        public byte TextBuffer055;
        public byte TextBuffer056;
        public byte TextBuffer057;
        public byte TextBuffer058;
        public byte TextBuffer059;
        public byte TextBuffer060;
        public byte TextBuffer061;
        public byte TextBuffer062;
        public byte TextBuffer063;
        public byte TextBuffer064;
        public byte TextBuffer065;
        public byte TextBuffer066;
        public byte TextBuffer067;
        public byte TextBuffer068;
        public byte TextBuffer069;
        public byte TextBuffer070;
        public byte TextBuffer071;
        public byte TextBuffer072;
        public byte TextBuffer073;
        public byte TextBuffer074;
        public byte TextBuffer075;
        public byte TextBuffer076;
        public byte TextBuffer077;
        public byte TextBuffer078;
        public byte TextBuffer079;
        public byte TextBuffer080;
        public byte TextBuffer081;
        public byte TextBuffer082;
        public byte TextBuffer083;
        public byte TextBuffer084;
        public byte TextBuffer085;
        public byte TextBuffer086;
        public byte TextBuffer087;
        public byte TextBuffer088;
        public byte TextBuffer089;
        public byte TextBuffer090;
        public byte TextBuffer091;
        public byte TextBuffer092;
        public byte TextBuffer093;
        public byte TextBuffer094;
        public byte TextBuffer095;
        public byte TextBuffer096;
        public byte TextBuffer097;
        public byte TextBuffer098;
        public byte TextBuffer099;
        public byte TextBuffer100;
        public byte TextBuffer101;
        public byte TextBuffer102;
        public byte TextBuffer103;
        public byte TextBuffer104;
        public byte TextBuffer105;
        public byte TextBuffer106;
        public byte TextBuffer107;
        public byte TextBuffer108;
        public byte TextBuffer109;
        public byte TextBuffer110;
        public byte TextBuffer111;
        public byte TextBuffer112;
        public byte TextBuffer113;
        public byte TextBuffer114;
        public byte TextBuffer115;
        public byte TextBuffer116;
        public byte TextBuffer117;
        public byte TextBuffer118;
        public byte TextBuffer119;
        public byte TextBuffer120;
        public byte TextBuffer121;
        public byte TextBuffer122;
        public byte TextBuffer123;
        public byte TextBuffer124;
        public byte TextBuffer125;
        public byte TextBuffer126;
        public byte TextBuffer127;
        public byte TextBuffer128;
        public byte TextBuffer129;
        public byte TextBuffer130;
        public byte TextBuffer131;
        public byte TextBuffer132;
        public byte TextBuffer133;
        public byte TextBuffer134;
        public byte TextBuffer135;
        public byte TextBuffer136;
        public byte TextBuffer137;
        public byte TextBuffer138;
        public byte TextBuffer139;
        public byte TextBuffer140;
        public byte TextBuffer141;
        public byte TextBuffer142;
        public byte TextBuffer143;
        public byte TextBuffer144;
        public byte TextBuffer145;
        public byte TextBuffer146;
        public byte TextBuffer147;
        public byte TextBuffer148;
        public byte TextBuffer149;
        public byte TextBuffer150;
        public byte TextBuffer151;
        public byte TextBuffer152;
        public byte TextBuffer153;
        public byte TextBuffer154;
        public byte TextBuffer155;
        public byte TextBuffer156;
        public byte TextBuffer157;
        public byte TextBuffer158;
        public byte TextBuffer159;
        public byte TextBuffer160;
        public byte TextBuffer161;
        public byte TextBuffer162;
        public byte TextBuffer163;
        public byte TextBuffer164;
        public byte TextBuffer165;
        public byte TextBuffer166;
        public byte TextBuffer167;
        public byte TextBuffer168;
        public byte TextBuffer169;
        public byte TextBuffer170;
        public byte TextBuffer171;
        public byte TextBuffer172;
        public byte TextBuffer173;
        public byte TextBuffer174;
        public byte TextBuffer175;
        public byte TextBuffer176;
        public byte TextBuffer177;
        public byte TextBuffer178;
        public byte TextBuffer179;
        public byte TextBuffer180;
        public byte TextBuffer181;
        public byte TextBuffer182;
        public byte TextBuffer183;
        public byte TextBuffer184;
        public byte TextBuffer185;
        public byte TextBuffer186;
        public byte TextBuffer187;
        public byte TextBuffer188;
        public byte TextBuffer189;
        public byte TextBuffer190;
        public byte TextBuffer191;
        public byte TextBuffer192;
        public byte TextBuffer193;
        public byte TextBuffer194;
        public byte TextBuffer195;
        public byte TextBuffer196;
        public byte TextBuffer197;
        public byte TextBuffer198;
        public byte TextBuffer199;
        public byte TextBuffer200;
        public byte TextBuffer201;
        public byte TextBuffer202;
        public byte TextBuffer203;
        public byte TextBuffer204;
        public byte TextBuffer205;
        public byte TextBuffer206;
        public byte TextBuffer207;
        public byte TextBuffer208;
        public byte TextBuffer209;
        public byte TextBuffer210;
        public byte TextBuffer211;
        public byte TextBuffer212;
        public byte TextBuffer213;
        public byte TextBuffer214;
        public byte TextBuffer215;
        public byte TextBuffer216;
        public byte TextBuffer217;
        public byte TextBuffer218;
        public byte TextBuffer219;
        public byte TextBuffer220;
        public byte TextBuffer221;
        public byte TextBuffer222;
        public byte TextBuffer223;
        public byte TextBuffer224;
        public byte TextBuffer225;
        public byte TextBuffer226;
        public byte TextBuffer227;
        public byte TextBuffer228;
        public byte TextBuffer229;
        public byte TextBuffer230;
        public byte TextBuffer231;
        public byte TextBuffer232;
        public byte TextBuffer233;
        public byte TextBuffer234;
        public byte TextBuffer235;
        public byte TextBuffer236;
        public byte TextBuffer237;
        public byte TextBuffer238;
        public byte TextBuffer239;
        public byte TextBuffer240;
        public byte TextBuffer241;
        public byte TextBuffer242;
        public byte TextBuffer243;
        public byte TextBuffer244;
        public byte TextBuffer245;
        public byte TextBuffer246;
        public byte TextBuffer247;
        public byte TextBuffer248;
        public byte TextBuffer249;
        public byte TextBuffer250;
        public byte TextBuffer251;
        public byte TextBuffer252;
        public byte TextBuffer253;
        public byte TextBuffer254;
        public byte TextBuffer255;
        public byte TextBuffer256;
        public byte TextBuffer257;
        public byte TextBuffer258;
        /// <summary>
        /// Last byte of the inline text; WriteTo writes here only as the terminator of a text of
        /// 259 or more characters.
        /// </summary>
        public byte TextBuffer259;

        /// <summary>
        /// Frees the unmanaged ProviderData block that WriteTo stored. A descriptor with a zero
        /// handle, such as one from Create or one written without a provider, is left alone.
        /// </summary>
        internal void Release()
        {
            if (BufferHandle != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal
                .FreeHGlobal(BufferHandle);
            }
        }
    }

    /// <summary>
    /// Backing field for Provider; when it is null, WriteTo allocates nothing for the provider and
    /// leaves BufferHandle zero.
    /// </summary>
    private NativeProvider provider;

    /// <summary>
    /// Copied into Descriptor.Size by WriteTo; the constructor sets it to sizeof(Descriptor), so it
    /// agrees with Create unless changed afterwards.
    /// </summary>
    internal int LayoutSize;
    /// <summary>
    /// Copied unchanged into Descriptor.Id by WriteTo.
    /// </summary>
    public System.Guid Identifier;
    internal System.IntPtr NativeHandle;
    /// <summary>
    /// Must not be null when WriteTo runs, because WriteTo reads its Length; only its first 259
    /// characters reach the descriptor.
    /// </summary>
    public string Text;
    /// <summary>
    /// Marked unsafe because sizeof on a user-defined struct is allowed only in an unsafe context.
    /// </summary>
    public unsafe NativeRecord()
    {
        LayoutSize = sizeof(Descriptor);
    }
    public NativeProvider Provider
    {
        get
        {
            return provider;
        }
        set
        {
            provider = value;
        }
    }
    /// <summary>
    /// Returns a zeroed descriptor with only Size filled, so BufferHandle is zero and calling
    /// Release on it frees nothing.
    /// </summary>
    internal static unsafe NativeRecord.Descriptor Create()
    {
        return new
        NativeRecord.Descriptor()
        {
            Size = sizeof(Descriptor)
        };
    }
    /// <summary>
    /// Fills a descriptor supplied by the caller. Each call with a Provider allocates a new block
    /// and overwrites BufferHandle, so a descriptor that already holds such a block should go
    /// through Release before being written again.
    /// </summary>
    internal unsafe void WriteTo(ref NativeRecord.Descriptor descriptor)
    {
        descriptor.Size = LayoutSize;
        descriptor.Id = Identifier;
        // Stays zero when there is no provider, which is the value Release checks to skip freeing.
        System.IntPtr dataPointer = System.IntPtr.Zero;
        if (Provider != null)
        {
            // Sized for exactly one ProviderData; this block becomes the descriptor's BufferHandle
            // and is freed through Release, not in this method.
            dataPointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeof(NativeProvider.ProviderData));
            // The provider fills a zeroed local first, and the whole struct is then copied into
            // the unmanaged block in one assignment, so any field the provider leaves unset is
            // zero there too.
            NativeProvider.ProviderData data = default(NativeProvider.ProviderData);
            Provider.WriteTo(ref data);
            *(NativeProvider.ProviderData*)dataPointer = data;
        }
        descriptor.BufferHandle = dataPointer;
        // Makes a temporary unmanaged ANSI copy of Text, the source of the bytes copied into the
        // inline buffer below.
        System.IntPtr textPointer =
        System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(
        Text);
        unsafe
        {
            // Pins the descriptor so the address of TextBuffer000 stays valid while bytes are
            // written through it; those writes run on into the following 259 fields.
            fixed (void* textStart = &descriptor.TextBuffer000)
            {
                // One byte less than the 260 buffer fields, so the last byte is never written by
                // the copy and can hold the terminator. For example, a 300-character Text copies
                // 259 bytes and puts the terminator in byte 259.
                int textCapacity = 260 - 1;
                // Copies at most the text length and then a terminator, so a short Text leaves the
                // bytes after the terminator as they were. For example, "pad" copies 3 bytes, puts
                // the terminator in byte 3 and leaves bytes 4 to 259 untouched.
                int textLength = System.Math.Min(Text.Length, textCapacity);
                // The copy fills indexes 0 to textLength minus 1, and the terminator goes at index
                // textLength, which is at most 259 and so stays inside the 260 fields.
                NativeMemory.Copy(
                (System.IntPtr)textStart, textPointer, textLength);
                ((byte*)textStart)[textLength] = 0;
            }
        }
        // Freed only after the copy, because the copy reads from it; the descriptor keeps no
        // pointer to this memory.
        System.Runtime.InteropServices.Marshal.FreeHGlobal(textPointer);
    }
}
