/// <summary>
/// Holds the managed side of a request and writes it into a NativeRequestData record for the native
/// input component.
/// </summary>
internal class NativeRequest
{
    private INativeHandler handler;
    internal int structSize;
    public System.Guid requestId;
    internal nint nativeHandle;
    public string payloadText;

    /// <summary>
    /// Stores the byte size of the record layout, which is sent in the Size field of every record
    /// this request fills.
    /// </summary>
    public unsafe NativeRequest()
    {
        this.structSize = sizeof(NativeRequest.NativeRequestData);
    }
    public INativeHandler Handler
    {
        get
        {
            return this.handler;
        }
        set
        {
            this.handler = value;
        }
    }

    /// <summary>
    /// Returns a zeroed record whose Size holds the struct's own size. All name bytes start at
    /// zero, so text copied in later by Serialize stays terminated.
    /// </summary>
    internal static unsafe NativeRequest.NativeRequestData CreateHeader()
    {
        NativeRequest.NativeRequestData result;
        result = default(NativeRequest.NativeRequestData);
        result.Size = sizeof(NativeRequest.NativeRequestData);
        return result;
    }

    /// <summary>
    /// Fills the record from this request: size, id, optional handler state and the text. The
    /// caller must later call Release on the same record so the state block is freed.
    /// </summary>
    internal unsafe void Serialize(ref NativeRequest.NativeRequestData u)
    {
        // Uses the size taken in the constructor rather than recomputing it, so the record carries
        // the same value that CreateHeader writes.
        u.Size = this.structSize;
        u.Id = this.requestId;
        nint hGlobal = System.IntPtr.Zero;
        nint intPtr;
        if (this.Handler != null)
        {
            // The block is allocated only when a handler is set and is owned by the record after
            // this call; it is freed only by Release on that record. Calling Serialize twice on
            // one record without Release in between replaces the stored pointer and leaves the
            // first block allocated.
            hGlobal = System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeof(INativeHandler.HandlerState));
            INativeHandler.HandlerState x;
            x = default(INativeHandler.HandlerState);
            this.Handler.GetState(ref x);
            *(INativeHandler.HandlerState*)hGlobal = x;
        }
        // Stays zero when there is no handler, which is the value Release checks before freeing.
        u.NativePointer = hGlobal;
        // The text is converted into a temporary unmanaged ANSI copy, which is freed right after
        // the bytes are copied into the record. A null payloadText reaches this call and then the
        // Length read below.
        intPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(this.payloadText);
        // The NameChar fields are written as one contiguous byte buffer starting at NameChar001,
        // so their declared order and count must not change, and no field may be placed between
        // them.
        fixed (void* ptr = &u.NameChar001)
        {
            // Copies at most 259 bytes, or fewer when the text is shorter, so the 260th byte,
            // NameChar260, is never written by this call and keeps whatever the record held
            // before. With a zeroed record from CreateHeader that byte stays zero and ends the
            // text; a reused record keeps its old bytes. The count is taken from the UTF-16 length
            // of the text, not from the ANSI byte count.
            MemoryCopier.Copy((nint)ptr, intPtr, System.Math.Min(this.payloadText.Length, 259));
        }
        System.Runtime.InteropServices.Marshal.FreeHGlobal(intPtr);
    }

    /// <summary>
    /// Fixed-layout record handed to native code: size, id, a pointer to the handler state, then a
    /// 260-byte ANSI text buffer. Field order defines the layout, so fields must not be reordered,
    /// added or removed.
    /// </summary>
    internal struct NativeRequestData
    {
        public int Size;

        public System.Guid Id;

        public nint NativePointer;

        public byte NameChar001;

        public byte NameChar002;

        public byte NameChar003;

        public byte NameChar004;

        public byte NameChar005;

        public byte NameChar006;

        public byte NameChar007;

        public byte NameChar008;

        public byte NameChar009;

        public byte NameChar010;

        public byte NameChar011;

        public byte NameChar012;

        public byte NameChar013;

        public byte NameChar014;

        public byte NameChar015;

        public byte NameChar016;

        public byte NameChar017;

        public byte NameChar018;

        public byte NameChar019;

        public byte NameChar020;

        public byte NameChar021;

        public byte NameChar022;

        public byte NameChar023;

        public byte NameChar024;

        public byte NameChar025;

        public byte NameChar026;

        public byte NameChar027;

        public byte NameChar028;

        public byte NameChar029;

        public byte NameChar030;

        public byte NameChar031;

        public byte NameChar032;

        public byte NameChar033;

        public byte NameChar034;

        public byte NameChar035;

        public byte NameChar036;

        public byte NameChar037;

        public byte NameChar038;

        public byte NameChar039;

        public byte NameChar040;

        public byte NameChar041;

        public byte NameChar042;

        public byte NameChar043;

        public byte NameChar044;

        public byte NameChar045;

        public byte NameChar046;

        public byte NameChar047;

        public byte NameChar048;

        public byte NameChar049;

        public byte NameChar050;

        public byte NameChar051;

        public byte NameChar052;

        public byte NameChar053;

        public byte NameChar054;

        public byte NameChar055;

        public byte NameChar056;

        public byte NameChar057;

        public byte NameChar058;

        public byte NameChar059;

        public byte NameChar060;

        public byte NameChar061;

        public byte NameChar062;

        public byte NameChar063;

        public byte NameChar064;

        public byte NameChar065;

        public byte NameChar066;

        public byte NameChar067;

        public byte NameChar068;

        public byte NameChar069;

        public byte NameChar070;

        public byte NameChar071;

        public byte NameChar072;

        public byte NameChar073;

        public byte NameChar074;

        public byte NameChar075;

        public byte NameChar076;

        public byte NameChar077;

        public byte NameChar078;

        public byte NameChar079;

        public byte NameChar080;

        public byte NameChar081;

        public byte NameChar082;

        public byte NameChar083;

        public byte NameChar084;

        public byte NameChar085;

        public byte NameChar086;

        public byte NameChar087;

        public byte NameChar088;

        public byte NameChar089;

        public byte NameChar090;

        public byte NameChar091;

        public byte NameChar092;

        public byte NameChar093;

        public byte NameChar094;

        public byte NameChar095;

        public byte NameChar096;

        public byte NameChar097;

        public byte NameChar098;

        public byte NameChar099;

        public byte NameChar100;

        public byte NameChar101;

        public byte NameChar102;

        public byte NameChar103;

        public byte NameChar104;

        public byte NameChar105;

        public byte NameChar106;

        public byte NameChar107;

        public byte NameChar108;

        public byte NameChar109;

        public byte NameChar110;

        public byte NameChar111;

        public byte NameChar112;

        public byte NameChar113;

        public byte NameChar114;

        public byte NameChar115;

        public byte NameChar116;

        public byte NameChar117;

        public byte NameChar118;

        public byte NameChar119;

        public byte NameChar120;

        public byte NameChar121;

        public byte NameChar122;

        public byte NameChar123;

        public byte NameChar124;

        public byte NameChar125;

        public byte NameChar126;

        public byte NameChar127;

        public byte NameChar128;

        public byte NameChar129;

        public byte NameChar130;

        public byte NameChar131;

        public byte NameChar132;

        public byte NameChar133;

        public byte NameChar134;

        public byte NameChar135;

        public byte NameChar136;

        public byte NameChar137;

        public byte NameChar138;

        public byte NameChar139;

        public byte NameChar140;

        public byte NameChar141;

        public byte NameChar142;

        public byte NameChar143;

        public byte NameChar144;

        public byte NameChar145;

        public byte NameChar146;

        public byte NameChar147;

        public byte NameChar148;

        public byte NameChar149;

        public byte NameChar150;

        public byte NameChar151;

        public byte NameChar152;

        public byte NameChar153;

        public byte NameChar154;

        public byte NameChar155;

        public byte NameChar156;

        public byte NameChar157;

        public byte NameChar158;

        public byte NameChar159;

        public byte NameChar160;

        public byte NameChar161;

        public byte NameChar162;

        public byte NameChar163;

        public byte NameChar164;

        public byte NameChar165;

        public byte NameChar166;

        public byte NameChar167;

        public byte NameChar168;

        public byte NameChar169;

        public byte NameChar170;

        public byte NameChar171;

        public byte NameChar172;

        public byte NameChar173;

        public byte NameChar174;

        public byte NameChar175;

        public byte NameChar176;

        public byte NameChar177;

        public byte NameChar178;

        public byte NameChar179;

        public byte NameChar180;

        public byte NameChar181;

        public byte NameChar182;

        public byte NameChar183;

        public byte NameChar184;

        public byte NameChar185;

        public byte NameChar186;

        public byte NameChar187;

        public byte NameChar188;

        public byte NameChar189;

        public byte NameChar190;

        public byte NameChar191;

        public byte NameChar192;

        public byte NameChar193;

        public byte NameChar194;

        public byte NameChar195;

        public byte NameChar196;

        public byte NameChar197;

        public byte NameChar198;

        public byte NameChar199;

        public byte NameChar200;

        public byte NameChar201;

        public byte NameChar202;

        public byte NameChar203;

        public byte NameChar204;

        public byte NameChar205;

        public byte NameChar206;

        public byte NameChar207;

        public byte NameChar208;

        public byte NameChar209;

        public byte NameChar210;

        public byte NameChar211;

        public byte NameChar212;

        public byte NameChar213;

        public byte NameChar214;

        public byte NameChar215;

        public byte NameChar216;

        public byte NameChar217;

        public byte NameChar218;

        public byte NameChar219;

        public byte NameChar220;

        public byte NameChar221;

        public byte NameChar222;

        public byte NameChar223;

        public byte NameChar224;

        public byte NameChar225;

        public byte NameChar226;

        public byte NameChar227;

        public byte NameChar228;

        public byte NameChar229;

        public byte NameChar230;

        public byte NameChar231;

        public byte NameChar232;

        public byte NameChar233;

        public byte NameChar234;

        public byte NameChar235;

        public byte NameChar236;

        public byte NameChar237;

        public byte NameChar238;

        public byte NameChar239;

        public byte NameChar240;

        public byte NameChar241;

        public byte NameChar242;

        public byte NameChar243;

        public byte NameChar244;

        public byte NameChar245;

        public byte NameChar246;

        public byte NameChar247;

        public byte NameChar248;

        public byte NameChar249;

        public byte NameChar250;

        public byte NameChar251;

        public byte NameChar252;

        public byte NameChar253;

        public byte NameChar254;

        public byte NameChar255;

        public byte NameChar256;

        public byte NameChar257;

        public byte NameChar258;

        public byte NameChar259;

        public byte NameChar260;

        /// <summary>
        /// Frees the handler state block when one was allocated. The pointer is not reset to zero
        /// afterwards, so a second call on the same record frees the same block again; call it once
        /// per Serialize.
        /// </summary>
        internal void Release()
        {
            if (this.NativePointer != System.IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(this.NativePointer);
            }
        }
    }
}
