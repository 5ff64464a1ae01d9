/*
 * Turns a managed record (an id, an optional StructSource and a text string) into the fixed-layout
 * NativeRecord that unmanaged code reads. A RecordMarshaller is filled through its fields and
 * Source property, then CopyTo writes into a caller-supplied NativeRecord. CopyTo sets the size,
 * copies the id, places the source's native data in a newly allocated unmanaged block, and copies
 * the text's ANSI bytes into the record's inline byte buffer. After CopyTo the record owns the
 * source block, and FreeSourceHandle on that record releases it once native code is done with it.
 */
using System;
using System.Runtime.InteropServices;

internal class RecordMarshaller {
    private StructSource source;
    /// <summary>
    /// Byte size of NativeRecord, fixed at construction and written into each record's Size field
    /// by CopyTo; the value depends on pointer width because NativeRecord holds an nint.
    /// </summary>
    internal int structSize;
    /// <summary>
    /// Copied unchanged into NativeRecord.Id.
    /// </summary>
    public Guid recordId;
    internal nint nativeHandle;
    /// <summary>
    /// CopyTo copies its ANSI bytes into the record's inline buffer and uses text.Length as the
    /// count, so it must be set to a non-null string before CopyTo runs.
    /// </summary>
    public string text;

    /// <summary>
    /// sizeof on a struct needs an unsafe context, so the size is computed once here and reused by
    /// every CopyTo call.
    /// </summary>
    public unsafe RecordMarshaller() {
        structSize = sizeof(NativeRecord);
    }

    /// <summary>
    /// When this is null, CopyTo allocates nothing and leaves SourceHandle zero.
    /// </summary>
    public StructSource Source {
        get {
            return source;
        }
        set {
            source = value;
        }
    }

    /// <summary>
    /// Returns a record whose fields are all zero except Size, so SourceHandle starts at zero,
    /// which FreeSourceHandle treats as nothing to free.
    /// </summary>
    internal static unsafe NativeRecord CreateNativeRecord() {
        return new NativeRecord() { Size = sizeof(NativeRecord) };
    }

    /// <summary>
    /// Fills w in place: header fields first, then the optional source block, then the text bytes,
    /// using a temporary unmanaged string that is released before returning.
    /// </summary>
    internal unsafe void CopyTo(ref NativeRecord w) {
        w.Size = structSize;
        w.Id = recordId;
        IntPtr sourcePointer = IntPtr.Zero;
        if (Source != null) {
            // The block holds exactly one NativeData and is not freed here; its ownership passes
            // to w through SourceHandle.
            sourcePointer = Marshal.AllocHGlobal(sizeof(StructSource.NativeData));
            StructSource.NativeData sourceData = default(StructSource.NativeData);
            // WriteTo fills a local copy first, and the whole struct is then stored into the
            // unmanaged block with one pointer assignment.
            Source.WriteTo(ref sourceData);
            *(StructSource.NativeData*)(void*)sourcePointer = sourceData;
        }
        // Assigned even when Source is null, so a reused record never keeps a handle from an
        // earlier call.
        w.SourceHandle = sourcePointer;
        // Makes a temporary null-terminated ANSI copy of the text in unmanaged memory.
        IntPtr textPointer = Marshal.StringToHGlobalAnsi(text);
        // w may sit inside a managed object that the collector can move, so its first buffer byte
        // is pinned while its address is in use; sequential layout puts the buffer fields one
        // after another, so that one address reaches the whole buffer.
        fixed (void* bufferPointer = &w.BufferStart) {
            // The length passed is the char count of text; for "hello" it is 5, so the terminating
            // zero byte of the ANSI copy is not included in the count.
            BufferCopy.Copy(new IntPtr(bufferPointer), textPointer, text.Length);
        }
        // Freed only after Copy returns, since releasing it earlier would leave Copy reading
        // memory that is no longer allocated.
        Marshal.FreeHGlobal(textPointer);
    }

    /// <summary>
    /// Sequential layout keeps the declared field order for native code: Size, Id and SourceHandle,
    /// then a 260-byte inline buffer made of single byte fields from BufferStart to BufferByte260.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct NativeRecord {
        public int Size;
        public Guid Id;
        /// <summary>
        /// Zero when no Source was set; otherwise it points to an AllocHGlobal block owned by this
        /// record.
        /// </summary>
        public nint SourceHandle;
        /// <summary>
        /// First byte of the inline buffer; CopyTo takes its address as the start of the text
        /// destination.
        /// </summary>
        public byte BufferStart;
        public byte BufferByte002;
        public byte BufferByte003;
        public byte BufferByte004;
        public byte BufferByte005;
        public byte BufferByte006;
        public byte BufferByte007;
        public byte BufferByte008;
        public byte BufferByte009;
        public byte BufferByte010;
        public byte BufferByte011;
        public byte BufferByte012;
        public byte BufferByte013;
        public byte BufferByte014;
        public byte BufferByte015;
        public byte BufferByte016;
        public byte BufferByte017;
        public byte BufferByte018;
        public byte BufferByte019;
        public byte BufferByte020;
        public byte BufferByte021;
        public byte BufferByte022;
        public byte BufferByte023;
        public byte BufferByte024;
        public byte BufferByte025;
        public byte BufferByte026;
        public byte BufferByte027;
        public byte BufferByte028;
        public byte BufferByte029;
        public byte BufferByte030;
        public byte BufferByte031;
        public byte BufferByte032;
        public byte BufferByte033;
        public byte BufferByte034;
        public byte BufferByte035;
        public byte BufferByte036;
        public byte BufferByte037;
        public byte BufferByte038;
        public byte BufferByte039;
        public byte BufferByte040;
        public byte BufferByte041;
        public byte BufferByte042;
        public byte BufferByte043;
        public byte BufferByte044;
        public byte BufferByte045;
        public byte BufferByte046;
        public byte BufferByte047;
        public byte BufferByte048;
        public byte BufferByte049;
        public byte BufferByte050;
        public byte BufferByte051;
        public byte BufferByte052;
        public byte BufferByte053;
        public byte BufferByte054;
        public byte BufferByte055;
        public byte BufferByte056;
        public byte BufferByte057;
        public byte BufferByte058;
        public byte BufferByte059;
        public byte BufferByte060;
        public byte BufferByte061;
        public byte BufferByte062;
        public byte BufferByte063;
        public byte BufferByte064;
        public byte BufferByte065;
        public byte BufferByte066;
        public byte BufferByte067;
        public byte BufferByte068;
        public byte BufferByte069;
        public byte BufferByte070;
        public byte BufferByte071;
        public byte BufferByte072;
        public byte BufferByte073;
        public byte BufferByte074;
        public byte BufferByte075;
        public byte BufferByte076;
        public byte BufferByte077;
        public byte BufferByte078;
        public byte BufferByte079;
        public byte BufferByte080;
        public byte BufferByte081;
        public byte BufferByte082;
        public byte BufferByte083;
        public byte BufferByte084;
        public byte BufferByte085;
        public byte BufferByte086;
        public byte BufferByte087;
        public byte BufferByte088;
        public byte BufferByte089;
        public byte BufferByte090;
        public byte BufferByte091;
        public byte BufferByte092;
        public byte BufferByte093;
        public byte BufferByte094;
        public byte BufferByte095;
        public byte BufferByte096;
        public byte BufferByte097;
        public byte BufferByte098;
        public byte BufferByte099;
        public byte BufferByte100;
        public byte BufferByte101;
        public byte BufferByte102;
        public byte BufferByte103;
        public byte BufferByte104;
        public byte BufferByte105;
        public byte BufferByte106;
        public byte BufferByte107;
        public byte BufferByte108;
        public byte BufferByte109;
        public byte BufferByte110;
        public byte BufferByte111;
        public byte BufferByte112;
        public byte BufferByte113;
        public byte BufferByte114;
        public byte BufferByte115;
        public byte BufferByte116;
        public byte BufferByte117;
        public byte BufferByte118;
        public byte BufferByte119;
        public byte BufferByte120;
        public byte BufferByte121;
        public byte BufferByte122;
        public byte BufferByte123;
        public byte BufferByte124;
        public byte BufferByte125;
        public byte BufferByte126;
        public byte BufferByte127;
        public byte BufferByte128;
        public byte BufferByte129;
        public byte BufferByte130;
        public byte BufferByte131;
        public byte BufferByte132;
        public byte BufferByte133;
        public byte BufferByte134;
        public byte BufferByte135;
        public byte BufferByte136;
        public byte BufferByte137;
        public byte BufferByte138;
        public byte BufferByte139;
        public byte BufferByte140;
        public byte BufferByte141;
        public byte BufferByte142;
        public byte BufferByte143;
        public byte BufferByte144;
        public byte BufferByte145;
        public byte BufferByte146;
        public byte BufferByte147;
        public byte BufferByte148;
        public byte BufferByte149;
        public byte BufferByte150;
        public byte BufferByte151;
        public byte BufferByte152;
        public byte BufferByte153;
        public byte BufferByte154;
        public byte BufferByte155;
        public byte BufferByte156;
        public byte BufferByte157;
        public byte BufferByte158;
        public byte BufferByte159;
        public byte BufferByte160;
        public byte BufferByte161;
        public byte BufferByte162;
        public byte BufferByte163;
        public byte BufferByte164;
        public byte BufferByte165;
        public byte BufferByte166;
        public byte BufferByte167;
        public byte BufferByte168;
        public byte BufferByte169;
        public byte BufferByte170;
        public byte BufferByte171;
        public byte BufferByte172;
        public byte BufferByte173;
        public byte BufferByte174;
        public byte BufferByte175;
        public byte BufferByte176;
        public byte BufferByte177;
        public byte BufferByte178;
        public byte BufferByte179;
        public byte BufferByte180;
        public byte BufferByte181;
        public byte BufferByte182;
        public byte BufferByte183;
        public byte BufferByte184;
        public byte BufferByte185;
        public byte BufferByte186;
        public byte BufferByte187;
        public byte BufferByte188;
        public byte BufferByte189;
        public byte BufferByte190;
        public byte BufferByte191;
        public byte BufferByte192;
        public byte BufferByte193;
        public byte BufferByte194;
        public byte BufferByte195;
        public byte BufferByte196;
        public byte BufferByte197;
        public byte BufferByte198;
        public byte BufferByte199;
        public byte BufferByte200;
        public byte BufferByte201;
        public byte BufferByte202;
        public byte BufferByte203;
        public byte BufferByte204;
        public byte BufferByte205;
        public byte BufferByte206;
        public byte BufferByte207;
        public byte BufferByte208;
        public byte BufferByte209;
        public byte BufferByte210;
        public byte BufferByte211;
        public byte BufferByte212;
        public byte BufferByte213;
        public byte BufferByte214;
        public byte BufferByte215;
        public byte BufferByte216;
        public byte BufferByte217;
        public byte BufferByte218;
        public byte BufferByte219;
        public byte BufferByte220;
        public byte BufferByte221;
        public byte BufferByte222;
        public byte BufferByte223;
        public byte BufferByte224;
        public byte BufferByte225;
        public byte BufferByte226;
        public byte BufferByte227;
        public byte BufferByte228;
        public byte BufferByte229;
        public byte BufferByte230;
        public byte BufferByte231;
        public byte BufferByte232;
        public byte BufferByte233;
        public byte BufferByte234;
        public byte BufferByte235;
        public byte BufferByte236;
        public byte BufferByte237;
        public byte BufferByte238;
        public byte BufferByte239;
        public byte BufferByte240;
        public byte BufferByte241;
        public byte BufferByte242;
        public byte BufferByte243;
        public byte BufferByte244;
        public byte BufferByte245;
        public byte BufferByte246;
        public byte BufferByte247;
        public byte BufferByte248;
        public byte BufferByte249;
        public byte BufferByte250;
        public byte BufferByte251;
        public byte BufferByte252;
        public byte BufferByte253;
        public byte BufferByte254;
        public byte BufferByte255;
        public byte BufferByte256;
        public byte BufferByte257;
        public byte BufferByte258;
        public byte BufferByte259;
        public byte BufferByte260;

        /// <summary>
        /// Releases the block CopyTo allocated, and a zero handle means there is nothing to free.
        /// SourceHandle keeps its value afterwards, so this should be called once for each CopyTo
        /// that set a handle.
        /// </summary>
        internal void FreeSourceHandle() {
            if (SourceHandle != IntPtr.Zero) {
                Marshal.FreeHGlobal(SourceHandle);
            }
        }
    }
}
