/*
 * Converts a managed settings object into a fixed-layout NativeRecord for native code. WriteTo
 * fills a caller's record in place. It stamps the size taken in the constructor, copies the
 * identifier, puts the writer's ConfigState in a new unmanaged block whose pointer goes into
 * ExtraPointer, and copies the name as ANSI bytes into the record's inline 260-byte buffer. After
 * that, the record owns the block and releases it through NativeRecord.Free, so each WriteTo with
 * a writer set is paired with one Free. Create gives a zeroed record with only Size set, ready to
 * be filled by WriteTo.
 */
using System;
using System.Runtime.InteropServices;

internal class NativeSettings {

    /// <summary>
    /// Cap on the name bytes copied into the record. It equals the number of NameByte fields,
    /// NameByte001 through NameByte260, so the copy count stays within the inline buffer.
    /// </summary>
    const int stringMaxBytes = 260;

    private IConfigWriter _writer;
    /// <summary>
    /// Byte count that WriteTo writes into the record's Size field; it is set once, in the
    /// constructor.
    /// </summary>
    internal int structSize;
    public Guid Identifier;
    internal IntPtr NativeHandle;
    public string SettingsName;

    public unsafe NativeSettings() {
        // sizeof on a struct needs an unsafe context. The value covers Size, Identifier,
        // ExtraPointer, the 260 name bytes and any padding, so it depends on pointer width.
        this.structSize = sizeof(NativeRecord);
    }

    public IConfigWriter Writer {
        get {
            return _writer;
        }
        set {
            _writer = value;
        }
    }

    /// <summary>
    /// Returns a default record, with every field zero and ExtraPointer IntPtr.Zero, except that
    /// Size is already set, so a record can be prepared without a NativeSettings instance.
    /// </summary>
    internal static unsafe NativeRecord Create() {
        return new NativeRecord() {
            Size = sizeof(NativeRecord)
        };
    }

    // Converts to native representation
    internal unsafe void WriteTo(ref NativeRecord record) {

        // SettingsName must be non-null, because its Length is read below. Name bytes beyond the
        // copied count keep their earlier contents, which are zero for a record from Create.
        record.Size = structSize;
        record.Identifier = Identifier;
        IntPtr dataPtr = IntPtr.Zero;
        // Without a writer, ExtraPointer stays IntPtr.Zero, which Free treats as nothing to
        // release.
        if(Writer != null) {
            // The block holds exactly one ConfigState and outlives this call; the record owns it
            // from here until Free.
            dataPtr = Marshal.AllocHGlobal(sizeof(IConfigWriter.ConfigState));
            IConfigWriter.ConfigState native = default(IConfigWriter.ConfigState);
            // The writer fills a local, zeroed state first; the whole struct is then copied into
            // the unmanaged block through a typed pointer.
            Writer.WriteTo(ref native);
            *((IConfigWriter.ConfigState*)dataPtr.ToPointer()) = native;
        }
        // The pointer is stored in the record so the caller can pass it to native code and later
        // release it with Free.
        record.ExtraPointer = dataPtr;

        // Copying string data
        IntPtr namePtr = Marshal.StringToHGlobalAnsi(SettingsName);
        // fixed pins the record, which may live inside a heap object since it arrives by ref, and
        // uses NameByte001's address as the start of the buffer. The count is the character count
        // capped at 260: "abc" puts 3 bytes into NameByte001 to NameByte003, and a 300-character
        // name puts 260.
        fixed(byte* mapName = &record.NameByte001) {
            NativeCopy.Copy((IntPtr)mapName, namePtr, Math.Min(SettingsName.Length, stringMaxBytes));
        }
        // Releases the temporary ANSI copy made by StringToHGlobalAnsi. Only the bytes copied into
        // the record remain after the call.
        Marshal.FreeHGlobal(namePtr);
    }

    /// <summary>
    /// The record is a fixed-size value: a size stamp, an identifier, a pointer to optional
    /// ConfigState data and 260 name bytes. The name bytes are declared as separate fields rather
    /// than an array, so the struct stays unmanaged and sizeof and pointers can be applied to it.
    /// </summary>
    internal struct NativeRecord {
        public int Size;
        public Guid Identifier;
        /// <summary>
        /// Points at an AllocHGlobal block holding one ConfigState, or is IntPtr.Zero when no
        /// writer was set.
        /// </summary>
        public IntPtr ExtraPointer;
        /// <summary>
        /// First byte of the inline name buffer. WriteTo takes its address and writes the following
        /// name bytes through it, so these fields must stay in this order and contiguous.
        /// </summary>
        public byte NameByte001;
        public byte NameByte002;
        public byte NameByte003;
        public byte NameByte004;
        public byte NameByte005;
        public byte NameByte006;
        public byte NameByte007;
        public byte NameByte008;
        public byte NameByte009;
        public byte NameByte010;
        public byte NameByte011;
        public byte NameByte012;
        public byte NameByte013;
        public byte NameByte014;
        public byte NameByte015;
        public byte NameByte016;
        public byte NameByte017;
        public byte NameByte018;
        public byte NameByte019;
        public byte NameByte020;
        public byte NameByte021;
        public byte NameByte022;
        public byte NameByte023;
        public byte NameByte024;
        public byte NameByte025;
        public byte NameByte026;
        public byte NameByte027;
        public byte NameByte028;
        public byte NameByte029;
        public byte NameByte030;
        public byte NameByte031;
        public byte NameByte032;
        public byte NameByte033;
        public byte NameByte034;
        public byte NameByte035;
        public byte NameByte036;
        public byte NameByte037;
        public byte NameByte038;
        public byte NameByte039;
        public byte NameByte040;
        public byte NameByte041;
        public byte NameByte042;
        public byte NameByte043;
        public byte NameByte044;
        public byte NameByte045;
        public byte NameByte046;
        public byte NameByte047;
        public byte NameByte048;
        public byte NameByte049;
        public byte NameByte050;
        public byte NameByte051;
        public byte NameByte052;
        public byte NameByte053;
        public byte NameByte054;
        public byte NameByte055;
        public byte NameByte056;
        public byte NameByte057;
        public byte NameByte058;
        public byte NameByte059;
        public byte NameByte060;
        public byte NameByte061;
        public byte NameByte062;
        public byte NameByte063;
        public byte NameByte064;
        public byte NameByte065;
        public byte NameByte066;
        public byte NameByte067;
        public byte NameByte068;
        public byte NameByte069;
        public byte NameByte070;
        public byte NameByte071;
        public byte NameByte072;
        public byte NameByte073;
        public byte NameByte074;
        public byte NameByte075;
        public byte NameByte076;
        public byte NameByte077;
        public byte NameByte078;
        public byte NameByte079;
        public byte NameByte080;
        public byte NameByte081;
        public byte NameByte082;
        public byte NameByte083;
        public byte NameByte084;
        public byte NameByte085;
        public byte NameByte086;
        public byte NameByte087;
        public byte NameByte088;
        public byte NameByte089;
        public byte NameByte090;
        public byte NameByte091;
        public byte NameByte092;
        public byte NameByte093;
        public byte NameByte094;
        public byte NameByte095;
        public byte NameByte096;
        public byte NameByte097;
        public byte NameByte098;
        public byte NameByte099;
        public byte NameByte100;
        public byte NameByte101;
        public byte NameByte102;
        public byte NameByte103;
        public byte NameByte104;
        public byte NameByte105;
        public byte NameByte106;
        public byte NameByte107;
        public byte NameByte108;
        public byte NameByte109;
        public byte NameByte110;
        public byte NameByte111;
        public byte NameByte112;
        public byte NameByte113;
        public byte NameByte114;
        public byte NameByte115;
        public byte NameByte116;
        public byte NameByte117;
        public byte NameByte118;
        public byte NameByte119;
        public byte NameByte120;
        public byte NameByte121;
        public byte NameByte122;
        public byte NameByte123;
        public byte NameByte124;
        public byte NameByte125;
        public byte NameByte126;
        public byte NameByte127;
        public byte NameByte128;
        public byte NameByte129;
        public byte NameByte130;
        public byte NameByte131;
        public byte NameByte132;
        public byte NameByte133;
        public byte NameByte134;
        public byte NameByte135;
        public byte NameByte136;
        public byte NameByte137;
        public byte NameByte138;
        public byte NameByte139;
        public byte NameByte140;
        public byte NameByte141;
        public byte NameByte142;
        public byte NameByte143;
        public byte NameByte144;
        public byte NameByte145;
        public byte NameByte146;
        public byte NameByte147;
        public byte NameByte148;
        public byte NameByte149;
        public byte NameByte150;
        public byte NameByte151;
        public byte NameByte152;
        public byte NameByte153;
        public byte NameByte154;
        public byte NameByte155;
        public byte NameByte156;
        public byte NameByte157;
        public byte NameByte158;
        public byte NameByte159;
        public byte NameByte160;
        public byte NameByte161;
        public byte NameByte162;
        public byte NameByte163;
        public byte NameByte164;
        public byte NameByte165;
        public byte NameByte166;
        public byte NameByte167;
        public byte NameByte168;
        public byte NameByte169;
        public byte NameByte170;
        public byte NameByte171;
        public byte NameByte172;
        public byte NameByte173;
        public byte NameByte174;
        public byte NameByte175;
        public byte NameByte176;
        public byte NameByte177;
        public byte NameByte178;
        public byte NameByte179;
        public byte NameByte180;
        public byte NameByte181;
        public byte NameByte182;
        public byte NameByte183;
        public byte NameByte184;
        public byte NameByte185;
        public byte NameByte186;
        public byte NameByte187;
        public byte NameByte188;
        public byte NameByte189;
        public byte NameByte190;
        public byte NameByte191;
        public byte NameByte192;
        public byte NameByte193;
        public byte NameByte194;
        public byte NameByte195;
        public byte NameByte196;
        public byte NameByte197;
        public byte NameByte198;
        public byte NameByte199;
        public byte NameByte200;
        public byte NameByte201;
        public byte NameByte202;
        public byte NameByte203;
        public byte NameByte204;
        public byte NameByte205;
        public byte NameByte206;
        public byte NameByte207;
        public byte NameByte208;
        public byte NameByte209;
        public byte NameByte210;
        public byte NameByte211;
        public byte NameByte212;
        public byte NameByte213;
        public byte NameByte214;
        public byte NameByte215;
        public byte NameByte216;
        public byte NameByte217;
        public byte NameByte218;
        public byte NameByte219;
        public byte NameByte220;
        public byte NameByte221;
        public byte NameByte222;
        public byte NameByte223;
        public byte NameByte224;
        public byte NameByte225;
        public byte NameByte226;
        public byte NameByte227;
        public byte NameByte228;
        public byte NameByte229;
        public byte NameByte230;
        public byte NameByte231;
        public byte NameByte232;
        public byte NameByte233;
        public byte NameByte234;
        public byte NameByte235;
        public byte NameByte236;
        public byte NameByte237;
        public byte NameByte238;
        public byte NameByte239;
        public byte NameByte240;
        public byte NameByte241;
        public byte NameByte242;
        public byte NameByte243;
        public byte NameByte244;
        public byte NameByte245;
        public byte NameByte246;
        public byte NameByte247;
        public byte NameByte248;
        public byte NameByte249;
        public byte NameByte250;
        public byte NameByte251;
        public byte NameByte252;
        public byte NameByte253;
        public byte NameByte254;
        public byte NameByte255;
        public byte NameByte256;
        public byte NameByte257;
        public byte NameByte258;
        public byte NameByte259;
        public byte NameByte260;

        /// <summary>
        /// Releases the ConfigState block that WriteTo allocated; a zero pointer makes it a no-op.
        /// Because the record is a value type, copies of it share the same pointer, so the block is
        /// released through only one of them.
        /// </summary>
        internal void Free() {
            if(ExtraPointer != IntPtr.Zero) {
                Marshal.FreeHGlobal(ExtraPointer);
            }
        }
    }
}
