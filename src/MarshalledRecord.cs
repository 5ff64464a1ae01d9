/*
 * Converts a managed record, made of an identifier, a name and an optional writer, into a
 * fixed-layout native struct for unmanaged code. WriteTo fills a NativeRecord passed by reference,
 * such as one made by CreateNative. It sets the size field and the identifier, allocates a header
 * on the unmanaged heap when a Writer is present, and copies the name's ANSI bytes into the
 * struct's 260-byte reserved block. The header memory outlives WriteTo and is released by
 * NativeRecord.FreeHeader, while the temporary ANSI copy of the name is freed inside WriteTo.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// The unsafe modifier is needed for sizeof on a struct, the pointer casts and the fixed statement
/// used below.
/// </summary>
unsafe class MarshalledRecord {

    public MarshalledRecord() {
        // sizeof(NativeRecord) is the struct's unmanaged size, and WriteTo copies it into
        // StructSize, so a written record carries the same size that CreateNative sets. In a
        // 64-bit process with the default sequential layout this is 296: 4 for StructSize, 16 for
        // Identifier, 4 padding, 8 for HeaderPointer and 260 reserved bytes, rounded up to a
        // multiple of 8.
        structSize = sizeof(NativeRecord);
    }

    /// <summary>
    /// Optional; when it is null, WriteTo leaves HeaderPointer at zero and allocates no header.
    /// </summary>
    RecordWriter writer;
    public RecordWriter Writer {
        get {
            return writer;
        }
        set {
            writer = value;
        }
    }

    /// <summary>
    /// Struct layout is sequential by default, so the fields sit in declaration order and the 260
    /// byte fields form one contiguous block that WriteTo addresses from ReservedByte001.
    /// </summary>
    internal struct NativeRecord {
        public Int32 StructSize;
        public Guid Identifier;
        /// <summary>
        /// Either zero or memory from Marshal.AllocHGlobal in WriteTo that holds one
        /// RecordWriter.RecordHeader.
        /// </summary>
        public IntPtr HeaderPointer;
        /// <summary>
        /// First of the 260 single bytes that hold the name; WriteTo takes this field's address as
        /// the start of the buffer.
        /// </summary>
        public byte ReservedByte001;
        public byte ReservedByte002;
        public byte ReservedByte003;
        public byte ReservedByte004;
        public byte ReservedByte005;
        public byte ReservedByte006;
        public byte ReservedByte007;
        public byte ReservedByte008;
        public byte ReservedByte009;
        public byte ReservedByte010;
        public byte ReservedByte011;
        public byte ReservedByte012;
        public byte ReservedByte013;
        public byte ReservedByte014;
        public byte ReservedByte015;
        public byte ReservedByte016;
        public byte ReservedByte017;
        public byte ReservedByte018;
        public byte ReservedByte019;
        public byte ReservedByte020;
        public byte ReservedByte021;
        public byte ReservedByte022;
        public byte ReservedByte023;
        public byte ReservedByte024;
        public byte ReservedByte025;
        public byte ReservedByte026;
        public byte ReservedByte027;
        public byte ReservedByte028;
        public byte ReservedByte029;
        public byte ReservedByte030;
        public byte ReservedByte031;
        public byte ReservedByte032;
        public byte ReservedByte033;
        public byte ReservedByte034;
        public byte ReservedByte035;
        public byte ReservedByte036;
        public byte ReservedByte037;
        public byte ReservedByte038;
        public byte ReservedByte039;
        public byte ReservedByte040;
        public byte ReservedByte041;
        public byte ReservedByte042;
        public byte ReservedByte043;
        public byte ReservedByte044;
        public byte ReservedByte045;
        public byte ReservedByte046;
        public byte ReservedByte047;
        public byte ReservedByte048;
        public byte ReservedByte049;
        public byte ReservedByte050;
        public byte ReservedByte051;
        public byte ReservedByte052;
        public byte ReservedByte053;
        public byte ReservedByte054;
        public byte ReservedByte055;
        public byte ReservedByte056;
        public byte ReservedByte057;
        public byte ReservedByte058;
        public byte ReservedByte059;
        public byte ReservedByte060;
        public byte ReservedByte061;
        public byte ReservedByte062;
        public byte ReservedByte063;
        public byte ReservedByte064;
        public byte ReservedByte065;
        public byte ReservedByte066;
        public byte ReservedByte067;
        public byte ReservedByte068;
        public byte ReservedByte069;
        public byte ReservedByte070;
        public byte ReservedByte071;
        public byte ReservedByte072;
        public byte ReservedByte073;
        public byte ReservedByte074;
        public byte ReservedByte075;
        public byte ReservedByte076;
        public byte ReservedByte077;
        public byte ReservedByte078;
        public byte ReservedByte079;
        public byte ReservedByte080;
        public byte ReservedByte081;
        public byte ReservedByte082;
        public byte ReservedByte083;
        public byte ReservedByte084;
        public byte ReservedByte085;
        public byte ReservedByte086;
        public byte ReservedByte087;
        public byte ReservedByte088;
        public byte ReservedByte089;
        public byte ReservedByte090;
        public byte ReservedByte091;
        public byte ReservedByte092;
        public byte ReservedByte093;
        public byte ReservedByte094;
        public byte ReservedByte095;
        public byte ReservedByte096;
        public byte ReservedByte097;
        public byte ReservedByte098;
        public byte ReservedByte099;
        public byte ReservedByte100;
        public byte ReservedByte101;
        public byte ReservedByte102;
        public byte ReservedByte103;
        public byte ReservedByte104;
        public byte ReservedByte105;
        public byte ReservedByte106;
        public byte ReservedByte107;
        public byte ReservedByte108;
        public byte ReservedByte109;
        public byte ReservedByte110;
        public byte ReservedByte111;
        public byte ReservedByte112;
        public byte ReservedByte113;
        public byte ReservedByte114;
        public byte ReservedByte115;
        public byte ReservedByte116;
        public byte ReservedByte117;
        public byte ReservedByte118;
        public byte ReservedByte119;
        public byte ReservedByte120;
        public byte ReservedByte121;
        public byte ReservedByte122;
        public byte ReservedByte123;
        public byte ReservedByte124;
        public byte ReservedByte125;
        public byte ReservedByte126;
        public byte ReservedByte127;
        public byte ReservedByte128;
        public byte ReservedByte129;
        public byte ReservedByte130;
        public byte ReservedByte131;
        public byte ReservedByte132;
        public byte ReservedByte133;
        public byte ReservedByte134;
        public byte ReservedByte135;
        public byte ReservedByte136;
        public byte ReservedByte137;
        public byte ReservedByte138;
        public byte ReservedByte139;
        public byte ReservedByte140;
        public byte ReservedByte141;
        public byte ReservedByte142;
        public byte ReservedByte143;
        public byte ReservedByte144;
        public byte ReservedByte145;
        public byte ReservedByte146;
        public byte ReservedByte147;
        public byte ReservedByte148;
        public byte ReservedByte149;
        public byte ReservedByte150;
        public byte ReservedByte151;
        public byte ReservedByte152;
        public byte ReservedByte153;
        public byte ReservedByte154;
        public byte ReservedByte155;
        public byte ReservedByte156;
        public byte ReservedByte157;
        public byte ReservedByte158;
        public byte ReservedByte159;
        public byte ReservedByte160;
        public byte ReservedByte161;
        public byte ReservedByte162;
        public byte ReservedByte163;
        public byte ReservedByte164;
        public byte ReservedByte165;
        public byte ReservedByte166;
        public byte ReservedByte167;
        public byte ReservedByte168;
        public byte ReservedByte169;
        public byte ReservedByte170;
        public byte ReservedByte171;
        public byte ReservedByte172;
        public byte ReservedByte173;
        public byte ReservedByte174;
        public byte ReservedByte175;
        public byte ReservedByte176;
        public byte ReservedByte177;
        public byte ReservedByte178;
        public byte ReservedByte179;
        public byte ReservedByte180;
        public byte ReservedByte181;
        public byte ReservedByte182;
        public byte ReservedByte183;
        public byte ReservedByte184;
        public byte ReservedByte185;
        public byte ReservedByte186;
        public byte ReservedByte187;
        public byte ReservedByte188;
        public byte ReservedByte189;
        public byte ReservedByte190;
        public byte ReservedByte191;
        public byte ReservedByte192;
        public byte ReservedByte193;
        public byte ReservedByte194;
        public byte ReservedByte195;
        public byte ReservedByte196;
        public byte ReservedByte197;
        public byte ReservedByte198;
        public byte ReservedByte199;
        public byte ReservedByte200;
        public byte ReservedByte201;
        public byte ReservedByte202;
        public byte ReservedByte203;
        public byte ReservedByte204;
        public byte ReservedByte205;
        public byte ReservedByte206;
        public byte ReservedByte207;
        public byte ReservedByte208;
        public byte ReservedByte209;
        public byte ReservedByte210;
        public byte ReservedByte211;
        public byte ReservedByte212;
        public byte ReservedByte213;
        public byte ReservedByte214;
        public byte ReservedByte215;
        public byte ReservedByte216;
        public byte ReservedByte217;
        public byte ReservedByte218;
        public byte ReservedByte219;
        public byte ReservedByte220;
        public byte ReservedByte221;
        public byte ReservedByte222;
        public byte ReservedByte223;
        public byte ReservedByte224;
        public byte ReservedByte225;
        public byte ReservedByte226;
        public byte ReservedByte227;
        public byte ReservedByte228;
        public byte ReservedByte229;
        public byte ReservedByte230;
        public byte ReservedByte231;
        public byte ReservedByte232;
        public byte ReservedByte233;
        public byte ReservedByte234;
        public byte ReservedByte235;
        public byte ReservedByte236;
        public byte ReservedByte237;
        public byte ReservedByte238;
        public byte ReservedByte239;
        public byte ReservedByte240;
        public byte ReservedByte241;
        public byte ReservedByte242;
        public byte ReservedByte243;
        public byte ReservedByte244;
        public byte ReservedByte245;
        public byte ReservedByte246;
        public byte ReservedByte247;
        public byte ReservedByte248;
        public byte ReservedByte249;
        public byte ReservedByte250;
        public byte ReservedByte251;
        public byte ReservedByte252;
        public byte ReservedByte253;
        public byte ReservedByte254;
        public byte ReservedByte255;
        public byte ReservedByte256;
        public byte ReservedByte257;
        public byte ReservedByte258;
        public byte ReservedByte259;
        /// <summary>
        /// Last reserved byte; the count of 260 byte fields must match the 260 limit in WriteTo's
        /// length loop, or the copy would no longer line up with the block.
        /// </summary>
        public byte ReservedByte260;

        /// <summary>
        /// Releases the header block that WriteTo allocated. HeaderPointer is only read here, so
        /// the field keeps its old value afterwards.
        /// </summary>
        internal void FreeHeader() {
            // A zero pointer means WriteTo ran without a Writer or never ran, so there is nothing
            // to free.
            if (HeaderPointer != IntPtr.Zero) {
                Marshal.FreeHGlobal(HeaderPointer);
            }
        }
    }

    /// <summary>
    /// Every field other than StructSize is zero: Identifier is the empty Guid and HeaderPointer is
    /// zero, so FreeHeader on a record that was never written does nothing.
    /// </summary>
    internal static NativeRecord CreateNative() {
        return new NativeRecord() { StructSize = sizeof(NativeRecord) };
    }

    /// <summary>
    /// Fills w in place. Afterwards w may own unmanaged header memory, which the caller releases
    /// with FreeHeader. The name bytes are copied into w itself, so the name leaves no other
    /// allocation behind.
    /// </summary>
    internal void WriteTo(ref NativeRecord w) {
        // Uses the size fixed at construction, so it always equals sizeof(NativeRecord), the same
        // value CreateNative writes.
        w.StructSize = this.structSize;
        w.Identifier = this.Identifier;
        // The braces only scope the header steps; headerMemory stays zero unless a Writer is
        // present.
        IntPtr headerMemory = IntPtr.Zero; {
            if (this.Writer != null) {
                // Allocated first because the header is stored at this address as soon as Writer
                // has filled it.
                headerMemory = Marshal.AllocHGlobal(sizeof(RecordWriter.RecordHeader));
                RecordWriter.RecordHeader header = new RecordWriter.RecordHeader();
                // Writer fills a stack copy of the header, and the next statement copies it by
                // value into the unmanaged block through a typed pointer.
                this.Writer.WriteTo(ref header);
                *(RecordWriter.RecordHeader*)(headerMemory) = header;
            }
        } w.HeaderPointer = headerMemory;

        // Name must be non-null, because its ANSI copy is read for the copy below. The temporary
        // ANSI copy is freed right after copying, so the record never points at it.
        IntPtr nameMemory = Marshal.StringToHGlobalAnsi(this.Name);
        // fixed pins w's storage so the address of ReservedByte001 stays valid while the bytes are
        // copied.
        fixed (byte* nameBuffer =
            &w.ReservedByte001) {
            // The byte length of the ANSI form is copied, capped at the 260 reserved bytes so the
            // copy stays inside the reserved block. The terminating zero is not copied, so a record from
            // CreateNative, whose bytes start at zero, keeps the name terminated.
            int nameLength = 0;
            // Counts bytes up to the first zero. For Name "abc" the ANSI bytes are 97, 98, 99, 0,
            // so nameLength ends at 3. For a 300-character ASCII name the loop stops at 260.
            while (nameLength < 260 && ((byte*)nameMemory)[nameLength] != 0) {
                nameLength++;
            }
            // Passes the start of the reserved block as destination, the ANSI buffer as source and
            // nameLength as the byte count. For an empty name the count is 0 and the reserved
            // bytes are left as they were.
            BufferCopier.CopyMemory((IntPtr)nameBuffer, nameMemory, nameLength);
        }
        Marshal.FreeHGlobal(nameMemory);
    }

    /// <summary>
    /// Set once by the constructor and copied to StructSize by WriteTo.
    /// </summary>
    internal Int32 structSize;
    /// <summary>
    /// Copied unchanged into NativeRecord.Identifier by WriteTo.
    /// </summary>
    public Guid Identifier;
    internal IntPtr headerPointer;
    /// <summary>
    /// Only the first 260 bytes of its ANSI form reach the native record; any longer tail is
    /// dropped.
    /// </summary>
    public string Name;
}
