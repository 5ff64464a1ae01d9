/*
 * Builds a fixed-layout unmanaged record from managed fields, for passing to native code. A
 * NativeRecord holds the managed values: an identifier, a name and an optional RecordWriter.
 * MarshalTo copies them into a NativeRecordData: the identifier, an optional handle to an
 * unmanaged WriteRequest, and up to 260 ANSI name bytes stored inline. The handle that MarshalTo
 * allocates belongs to the caller, who releases it through NativeRecordData.FreeHandle once the
 * native side is done with it.
 */
using System;
using System.Runtime.InteropServices;

internal class NativeRecord {
    private RecordWriter writer;
    /// <summary>
    /// Holds the byte size written into NativeRecordData.Size by MarshalTo. The constructor sets it
    /// to the real struct size, so it only differs if other code changes it.
    /// </summary>
    internal int structSize;
    public Guid RecordId;
    internal IntPtr Reserved;
    public string Name;

    /// <summary>
    /// sizeof on a struct needs an unsafe context. The value counts the struct's 260 inline name
    /// bytes along with its other fields.
    /// </summary>
    public unsafe NativeRecord() {
        structSize = sizeof(NativeRecordData);
    }

    /// <summary>
    /// When this is null, MarshalTo leaves the native handle at zero and allocates nothing.
    /// </summary>
    public RecordWriter Writer {
        get {
            return writer;
        }
        set {
            writer = value;
        }
    }

    /// <summary>
    /// Apart from Size, every field of the returned struct is zero. That includes all 260 name
    /// bytes, so a name copied into it later is followed by zeros.
    /// </summary>
    internal static unsafe NativeRecordData CreateData() {
        return new NativeRecordData() { Size = sizeof(NativeRecordData) };
    }

    /// <summary>
    /// Fills an existing NativeRecordData from this object's fields. The caller must later call
    /// FreeHandle on that struct, because MarshalTo may put newly allocated unmanaged memory in its
    /// Handle field.
    /// </summary>
    internal unsafe void MarshalTo(ref NativeRecordData data) {
        data.Size = structSize;
        data.Identifier = RecordId;
        // A zero handle tells the native side that no write request is attached.
        IntPtr handle = IntPtr.Zero;
        IntPtr nameBuffer;
        if (Writer != null) {
            // The block has exactly the size of one WriteRequest, and the pointer cast below
            // writes one whole struct into it.
            handle = Marshal.AllocHGlobal(sizeof(RecordWriter.WriteRequest));
            RecordWriter.WriteRequest request = default(RecordWriter.WriteRequest);
            // Fill writes into a managed local first, and the finished struct is then copied into
            // unmanaged memory in a single assignment.
            Writer.Fill(ref request);
            *(RecordWriter.WriteRequest*)handle.ToPointer() = request;
        }
        // From here on the struct owns this allocation, whether or not Writer was set.
        data.Handle = handle;
        // The name is converted to ANSI bytes in temporary unmanaged memory. The copy below takes
        // the encoded bytes, at most 260, and not the terminating zero. Any bytes after the name keep their
        // earlier contents, which are zero when the struct came from CreateData.
        nameBuffer = Marshal.StringToHGlobalAnsi(Name);
        // The struct arrives by reference and may live on the managed heap, so its address is
        // pinned while the raw copy writes into it. Sequential layout makes Buffer001 the first of
        // 260 contiguous bytes.
        fixed (void* target = &data.Buffer001) {
            byte* source = (byte*)nameBuffer.ToPointer();
            int length = 0;
            // Counts the bytes before the first zero, with a limit of 260. For example, "abc"
            // gives 3, so only Buffer001 through Buffer003 change. A 300-character name stops at
            // 260, filling Buffer001 through Buffer260.
            while (length < 260 && source[length] != 0) {
                length++;
            }
            MemoryCopier.Copy((IntPtr)target, nameBuffer, length);
        }
        // Frees the temporary ANSI copy only after the pinned copy has finished with it. The
        // struct keeps its own copy of the bytes.
        Marshal.FreeHGlobal(nameBuffer);
    }

    /// <summary>
    /// Sequential layout keeps the fields in declaration order, which is the order the native side
    /// reads them in. Size, Identifier and Handle come first, followed by the inline name area.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeRecordData {
        public int Size;
        public Guid Identifier;
        public IntPtr Handle;
        /// <summary>
        /// Buffer001 is the first byte of the 260-byte inline name area. MarshalTo takes its
        /// address as the start of the copy target.
        /// </summary>
        public byte Buffer001;
        public byte Buffer002;
        public byte Buffer003;
        public byte Buffer004;
        public byte Buffer005;
        public byte Buffer006;
        public byte Buffer007;
        public byte Buffer008;
        public byte Buffer009;
        public byte Buffer010;
        public byte Buffer011;
        public byte Buffer012;
        public byte Buffer013;
        public byte Buffer014;
        public byte Buffer015;
        public byte Buffer016;
        public byte Buffer017;
        public byte Buffer018;
        public byte Buffer019;
        public byte Buffer020;
        public byte Buffer021;
        public byte Buffer022;
        public byte Buffer023;
        public byte Buffer024;
        public byte Buffer025;
        public byte Buffer026;
        public byte Buffer027;
        public byte Buffer028;
        public byte Buffer029;
        public byte Buffer030;
        public byte Buffer031;
        public byte Buffer032;
        public byte Buffer033;
        public byte Buffer034;
        public byte Buffer035;
        public byte Buffer036;
        public byte Buffer037;
        public byte Buffer038;
        public byte Buffer039;
        public byte Buffer040;
        public byte Buffer041;
        public byte Buffer042;
        public byte Buffer043;
        public byte Buffer044;
        public byte Buffer045;
        public byte Buffer046;
        public byte Buffer047;
        public byte Buffer048;
        public byte Buffer049;
        public byte Buffer050;
        public byte Buffer051;
        public byte Buffer052;
        public byte Buffer053;
        public byte Buffer054;
        public byte Buffer055;
        public byte Buffer056;
        public byte Buffer057;
        public byte Buffer058;
        public byte Buffer059;
        public byte Buffer060;
        public byte Buffer061;
        public byte Buffer062;
        public byte Buffer063;
        public byte Buffer064;
        public byte Buffer065;
        public byte Buffer066;
        public byte Buffer067;
        public byte Buffer068;
        public byte Buffer069;
        public byte Buffer070;
        public byte Buffer071;
        public byte Buffer072;
        public byte Buffer073;
        public byte Buffer074;
        public byte Buffer075;
        public byte Buffer076;
        public byte Buffer077;
        public byte Buffer078;
        public byte Buffer079;
        public byte Buffer080;
        public byte Buffer081;
        public byte Buffer082;
        public byte Buffer083;
        public byte Buffer084;
        public byte Buffer085;
        public byte Buffer086;
        public byte Buffer087;
        public byte Buffer088;
        public byte Buffer089;
        public byte Buffer090;
        public byte Buffer091;
        public byte Buffer092;
        public byte Buffer093;
        public byte Buffer094;
        public byte Buffer095;
        public byte Buffer096;
        public byte Buffer097;
        public byte Buffer098;
        public byte Buffer099;
        public byte Buffer100;
        public byte Buffer101;
        public byte Buffer102;
        public byte Buffer103;
        public byte Buffer104;
        public byte Buffer105;
        public byte Buffer106;
        public byte Buffer107;
        public byte Buffer108;
        public byte Buffer109;
        public byte Buffer110;
        public byte Buffer111;
        public byte Buffer112;
        public byte Buffer113;
        public byte Buffer114;
        public byte Buffer115;
        public byte Buffer116;
        public byte Buffer117;
        public byte Buffer118;
        public byte Buffer119;
        public byte Buffer120;
        public byte Buffer121;
        public byte Buffer122;
        public byte Buffer123;
        public byte Buffer124;
        public byte Buffer125;
        public byte Buffer126;
        public byte Buffer127;
        public byte Buffer128;
        public byte Buffer129;
        public byte Buffer130;
        public byte Buffer131;
        public byte Buffer132;
        public byte Buffer133;
        public byte Buffer134;
        public byte Buffer135;
        public byte Buffer136;
        public byte Buffer137;
        public byte Buffer138;
        public byte Buffer139;
        public byte Buffer140;
        public byte Buffer141;
        public byte Buffer142;
        public byte Buffer143;
        public byte Buffer144;
        public byte Buffer145;
        public byte Buffer146;
        public byte Buffer147;
        public byte Buffer148;
        public byte Buffer149;
        public byte Buffer150;
        public byte Buffer151;
        public byte Buffer152;
        public byte Buffer153;
        public byte Buffer154;
        public byte Buffer155;
        public byte Buffer156;
        public byte Buffer157;
        public byte Buffer158;
        public byte Buffer159;
        public byte Buffer160;
        public byte Buffer161;
        public byte Buffer162;
        public byte Buffer163;
        public byte Buffer164;
        public byte Buffer165;
        public byte Buffer166;
        public byte Buffer167;
        public byte Buffer168;
        public byte Buffer169;
        public byte Buffer170;
        public byte Buffer171;
        public byte Buffer172;
        public byte Buffer173;
        public byte Buffer174;
        public byte Buffer175;
        public byte Buffer176;
        public byte Buffer177;
        public byte Buffer178;
        public byte Buffer179;
        public byte Buffer180;
        public byte Buffer181;
        public byte Buffer182;
        public byte Buffer183;
        public byte Buffer184;
        public byte Buffer185;
        public byte Buffer186;
        public byte Buffer187;
        public byte Buffer188;
        public byte Buffer189;
        public byte Buffer190;
        public byte Buffer191;
        public byte Buffer192;
        public byte Buffer193;
        public byte Buffer194;
        public byte Buffer195;
        public byte Buffer196;
        public byte Buffer197;
        public byte Buffer198;
        public byte Buffer199;
        public byte Buffer200;
        public byte Buffer201;
        public byte Buffer202;
        public byte Buffer203;
        public byte Buffer204;
        public byte Buffer205;
        public byte Buffer206;
        public byte Buffer207;
        public byte Buffer208;
        public byte Buffer209;
        public byte Buffer210;
        public byte Buffer211;
        public byte Buffer212;
        public byte Buffer213;
        public byte Buffer214;
        public byte Buffer215;
        public byte Buffer216;
        public byte Buffer217;
        public byte Buffer218;
        public byte Buffer219;
        public byte Buffer220;
        public byte Buffer221;
        public byte Buffer222;
        public byte Buffer223;
        public byte Buffer224;
        public byte Buffer225;
        public byte Buffer226;
        public byte Buffer227;
        public byte Buffer228;
        public byte Buffer229;
        public byte Buffer230;
        public byte Buffer231;
        public byte Buffer232;
        public byte Buffer233;
        public byte Buffer234;
        public byte Buffer235;
        public byte Buffer236;
        public byte Buffer237;
        public byte Buffer238;
        public byte Buffer239;
        public byte Buffer240;
        public byte Buffer241;
        public byte Buffer242;
        public byte Buffer243;
        public byte Buffer244;
        public byte Buffer245;
        public byte Buffer246;
        public byte Buffer247;
        public byte Buffer248;
        public byte Buffer249;
        public byte Buffer250;
        public byte Buffer251;
        public byte Buffer252;
        public byte Buffer253;
        public byte Buffer254;
        public byte Buffer255;
        public byte Buffer256;
        public byte Buffer257;
        public byte Buffer258;
        public byte Buffer259;
        /// <summary>
        /// Buffer320 is the last slot of the name area. It is written only when the encoded name
        /// has at least 260 non-zero bytes.
        /// </summary>
        public byte Buffer260;

        /// <summary>
        /// Releases the WriteRequest block that MarshalTo allocated. A zero Handle, as when no
        /// Writer was set, means there is nothing to free.
        /// </summary>
        internal void FreeHandle() {
            if (Handle != IntPtr.Zero) {
                Marshal.FreeHGlobal(Handle);
            }
        }
    }
}
