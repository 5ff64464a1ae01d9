using System;
using System.Runtime.InteropServices;

/// <summary>
/// Builds a fixed-layout NativeData record from managed fields (ObjectId, Name and an optional
/// StructWriter) so it can be passed as one block of bytes. FillStruct produces the record, and
/// NativeData.FreeNative later releases the unmanaged buffer that FillStruct attached.
/// </summary>
internal class NativeStructWrapper
{
    /// <summary>
    /// Backing field for Writer. When it is null, FillStruct attaches no side buffer and
    /// DataPointer stays IntPtr.Zero.
    /// </summary>
    private StructWriter writer;
    /// <summary>
    /// Value that FillStruct copies into NativeData.Size. The constructor sets it to the struct's
    /// own byte size, and it can be changed afterwards to report a different size.
    /// </summary>
    internal int StructSize;
    /// <summary>
    /// Copied unchanged into NativeData.Id on every FillStruct call.
    /// </summary>
    public Guid ObjectId;
    internal IntPtr Handle;
    /// <summary>
    /// Must be non-null before FillStruct runs, because FillStruct reads Name.Length to decide how
    /// many bytes to copy.
    /// </summary>
    public string Name;

    /// <summary>
    /// sizeof on a struct with a fixed field list is a compile-time constant here. So StructSize
    /// starts equal to the byte size of NativeData, including its 260 name bytes and any padding.
    /// </summary>
    public unsafe NativeStructWrapper()
    {
        StructSize = sizeof(NativeData);
    }

    /// <summary>
    /// Plain get and set over the writer field, with no validation. Its null or non-null state is
    /// what FillStruct checks at fill time.
    /// </summary>
    public StructWriter Writer
    {
        get
        {
            return writer;
        }
        set
        {
            writer = value;
        }
    }

    /// <summary>
    /// Returns a zeroed record with only Size set, so DataPointer is IntPtr.Zero and all 260 name
    /// bytes are zero. Passing this record to FillStruct means any name bytes beyond the copied
    /// length stay zero.
    /// </summary>
    internal static unsafe NativeData CreateStruct()
    {
        return new NativeData
        {
            Size = sizeof(NativeData)
        };
    }

    /// <summary>
    /// Overwrites Size, Id and DataPointer, then copies the name bytes into the record. Each call
    /// with a Writer allocates a new unmanaged block and stores it in DataPointer. From then on the
    /// record owns that block, and FreeNative must be called on it to release the block.
    /// </summary>
    internal unsafe void FillStruct(ref NativeData data)
    {
        data.Size = StructSize;
        data.Id = ObjectId;
        // Starts at IntPtr.Zero so that a missing Writer leaves a null DataPointer, which
        // FreeNative then skips.
        IntPtr bufferPtr = IntPtr.Zero;
        IntPtr namePtr;
        // The side buffer is built only when a writer exists, so the record holds either a pointer
        // to one StructBuffer or nothing.
        if (Writer != null)
        {
            // Allocates exactly one StructBuffer's worth of unmanaged memory. It is released only
            // through NativeData.FreeNative, not in this method.
            bufferPtr = Marshal.AllocHGlobal(sizeof(StructWriter.StructBuffer));
            StructWriter.StructBuffer buffer = default(StructWriter.StructBuffer);
            // The writer fills a local buffer first; the next line then copies the whole struct by
            // value into the unmanaged block.
            Writer.FillStruct(ref buffer);
            *(StructWriter.StructBuffer*)(void*)bufferPtr = buffer;
        }
        // Stored after the copy, so the record never points at a block that has not yet been
        // written.
        data.DataPointer = bufferPtr;
        // Converts Name to a NUL-terminated ANSI copy in unmanaged memory, which gives the byte
        // copy below a stable source address.
        namePtr = Marshal.StringToHGlobalAnsi(Name);
        // Pins the record's first name byte because data is passed by ref and may live inside a
        // movable object. The copy writes past PathByte001 into PathByte002 onward, which relies
        // on the 260 byte fields being laid out one after another. For example, Name "abc" fills
        // PathByte001 to PathByte003 with the ANSI bytes of a, b and c.
        fixed (void* pathPtr = &data.PathByte001)
        {
            // Copies up to Name.Length bytes from the ANSI buffer into the name field, starting at
            // its first byte. The field is 260 bytes, so at most 260 bytes are copied.
            MemoryCopier.Copy(new IntPtr(pathPtr), namePtr, Math.Min(Name.Length, 260));
        }
        // Freed only after the copy, because the name field keeps its own bytes and no longer
        // needs the ANSI buffer.
        Marshal.FreeHGlobal(namePtr);
    }

    /// <summary>
    /// Flat record: a size, an id, a pointer to an optional side buffer, then a 260-byte inline
    /// name field. Its layout follows field order, which the pointer copy in FillStruct depends on.
    /// </summary>
    internal struct NativeData
    {
        public int Size;
        public Guid Id;
        /// <summary>
        /// Either IntPtr.Zero or a block from Marshal.AllocHGlobal made in FillStruct. FreeNative
        /// is the only code here that releases it.
        /// </summary>
        public IntPtr DataPointer;
        /// <summary>
        /// First byte of the inline name. FillStruct takes its address as the start of a 260-byte
        /// region spanning PathByte001 to PathByte260.
        /// </summary>
        public byte PathByte001;
        public byte PathByte002;
        public byte PathByte003;
        public byte PathByte004;
        public byte PathByte005;
        public byte PathByte006;
        public byte PathByte007;
        public byte PathByte008;
        public byte PathByte009;
        public byte PathByte010;
        public byte PathByte011;
        public byte PathByte012;
        public byte PathByte013;
        public byte PathByte014;
        public byte PathByte015;
        public byte PathByte016;
        public byte PathByte017;
        public byte PathByte018;
        public byte PathByte019;
        public byte PathByte020;
        public byte PathByte021;
        public byte PathByte022;
        public byte PathByte023;
        public byte PathByte024;
        public byte PathByte025;
        public byte PathByte026;
        public byte PathByte027;
        public byte PathByte028;
        public byte PathByte029;
        public byte PathByte030;
        public byte PathByte031;
        public byte PathByte032;
        public byte PathByte033;
        public byte PathByte034;
        public byte PathByte035;
        public byte PathByte036;
        public byte PathByte037;
        public byte PathByte038;
        public byte PathByte039;
        public byte PathByte040;
        public byte PathByte041;
        public byte PathByte042;
        public byte PathByte043;
        public byte PathByte044;
        public byte PathByte045;
        public byte PathByte046;
        public byte PathByte047;
        public byte PathByte048;
        public byte PathByte049;
        public byte PathByte050;
        public byte PathByte051;
        public byte PathByte052;
        public byte PathByte053;
        public byte PathByte054;
        public byte PathByte055;
        public byte PathByte056;
        public byte PathByte057;
        public byte PathByte058;
        public byte PathByte059;
        public byte PathByte060;
        public byte PathByte061;
        public byte PathByte062;
        public byte PathByte063;
        public byte PathByte064;
        public byte PathByte065;
        public byte PathByte066;
        public byte PathByte067;
        public byte PathByte068;
        public byte PathByte069;
        public byte PathByte070;
        public byte PathByte071;
        public byte PathByte072;
        public byte PathByte073;
        public byte PathByte074;
        public byte PathByte075;
        public byte PathByte076;
        public byte PathByte077;
        public byte PathByte078;
        public byte PathByte079;
        public byte PathByte080;
        public byte PathByte081;
        public byte PathByte082;
        public byte PathByte083;
        public byte PathByte084;
        public byte PathByte085;
        public byte PathByte086;
        public byte PathByte087;
        public byte PathByte088;
        public byte PathByte089;
        public byte PathByte090;
        public byte PathByte091;
        public byte PathByte092;
        public byte PathByte093;
        public byte PathByte094;
        public byte PathByte095;
        public byte PathByte096;
        public byte PathByte097;
        public byte PathByte098;
        public byte PathByte099;
        public byte PathByte100;
        public byte PathByte101;
        public byte PathByte102;
        public byte PathByte103;
        public byte PathByte104;
        public byte PathByte105;
        public byte PathByte106;
        public byte PathByte107;
        public byte PathByte108;
        public byte PathByte109;
        public byte PathByte110;
        public byte PathByte111;
        public byte PathByte112;
        public byte PathByte113;
        public byte PathByte114;
        public byte PathByte115;
        public byte PathByte116;
        public byte PathByte117;
        public byte PathByte118;
        public byte PathByte119;
        public byte PathByte120;
        public byte PathByte121;
        public byte PathByte122;
        public byte PathByte123;
        public byte PathByte124;
        public byte PathByte125;
        public byte PathByte126;
        public byte PathByte127;
        public byte PathByte128;
        public byte PathByte129;
        public byte PathByte130;
        public byte PathByte131;
        public byte PathByte132;
        public byte PathByte133;
        public byte PathByte134;
        public byte PathByte135;
        public byte PathByte136;
        public byte PathByte137;
        public byte PathByte138;
        public byte PathByte139;
        public byte PathByte140;
        public byte PathByte141;
        public byte PathByte142;
        public byte PathByte143;
        public byte PathByte144;
        public byte PathByte145;
        public byte PathByte146;
        public byte PathByte147;
        public byte PathByte148;
        public byte PathByte149;
        public byte PathByte150;
        public byte PathByte151;
        public byte PathByte152;
        public byte PathByte153;
        public byte PathByte154;
        public byte PathByte155;
        public byte PathByte156;
        public byte PathByte157;
        public byte PathByte158;
        public byte PathByte159;
        public byte PathByte160;
        public byte PathByte161;
        public byte PathByte162;
        public byte PathByte163;
        public byte PathByte164;
        public byte PathByte165;
        public byte PathByte166;
        public byte PathByte167;
        public byte PathByte168;
        public byte PathByte169;
        public byte PathByte170;
        public byte PathByte171;
        public byte PathByte172;
        public byte PathByte173;
        public byte PathByte174;
        public byte PathByte175;
        public byte PathByte176;
        public byte PathByte177;
        public byte PathByte178;
        public byte PathByte179;
        public byte PathByte180;
        public byte PathByte181;
        public byte PathByte182;
        public byte PathByte183;
        public byte PathByte184;
        public byte PathByte185;
        public byte PathByte186;
        public byte PathByte187;
        public byte PathByte188;
        public byte PathByte189;
        public byte PathByte190;
        public byte PathByte191;
        public byte PathByte192;
        public byte PathByte193;
        public byte PathByte194;
        public byte PathByte195;
        public byte PathByte196;
        public byte PathByte197;
        public byte PathByte198;
        public byte PathByte199;
        public byte PathByte200;
        public byte PathByte201;
        public byte PathByte202;
        public byte PathByte203;
        public byte PathByte204;
        public byte PathByte205;
        public byte PathByte206;
        public byte PathByte207;
        public byte PathByte208;
        public byte PathByte209;
        public byte PathByte210;
        public byte PathByte211;
        public byte PathByte212;
        public byte PathByte213;
        public byte PathByte214;
        public byte PathByte215;
        public byte PathByte216;
        public byte PathByte217;
        public byte PathByte218;
        public byte PathByte219;
        public byte PathByte220;
        public byte PathByte221;
        public byte PathByte222;
        public byte PathByte223;
        public byte PathByte224;
        public byte PathByte225;
        public byte PathByte226;
        public byte PathByte227;
        public byte PathByte228;
        public byte PathByte229;
        public byte PathByte230;
        public byte PathByte231;
        public byte PathByte232;
        public byte PathByte233;
        public byte PathByte234;
        public byte PathByte235;
        public byte PathByte236;
        public byte PathByte237;
        public byte PathByte238;
        public byte PathByte239;
        public byte PathByte240;
        public byte PathByte241;
        public byte PathByte242;
        public byte PathByte243;
        public byte PathByte244;
        public byte PathByte245;
        public byte PathByte246;
        public byte PathByte247;
        public byte PathByte248;
        public byte PathByte249;
        public byte PathByte250;
        public byte PathByte251;
        public byte PathByte252;
        public byte PathByte253;
        public byte PathByte254;
        public byte PathByte255;
        public byte PathByte256;
        public byte PathByte257;
        public byte PathByte258;
        public byte PathByte259;
        /// <summary>
        /// Last byte of the name field, so Math.Min(Name.Length, 260) in FillStruct cannot write
        /// past this field.
        /// </summary>
        public byte PathByte260;

        /// <summary>
        /// Releases the side buffer that FillStruct attached. It leaves DataPointer holding the old
        /// address and does nothing when the pointer is IntPtr.Zero.
        /// </summary>
        internal void FreeNative()
        {
            // A record built by CreateStruct, or filled without a Writer, has a zero pointer, so
            // there is nothing to free.
            if (DataPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(DataPointer);
            }
        }
    }
}
