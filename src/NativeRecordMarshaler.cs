/*
 * Copies a managed description (a size, a Guid, an optional NativeFormatter and a text label) into
 * NativeRecord, a fixed-layout struct. A caller gets a zeroed record from CreateRecord, passes it
 * by ref to FillRecord on a configured marshaler, and when done with the record calls
 * ReleaseFormatterData on it to free the unmanaged formatter header that FillRecord allocated. The
 * label travels inline as up to 260 ANSI bytes. The formatter header travels behind a pointer to
 * global heap memory that the record owns.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

#pragma warning disable CS0649

/// <summary>
/// Holds the values that FillRecord copies into a NativeRecord. It keeps no link to the records it
/// has filled, so each record owns the formatter memory written into it.
/// </summary>
internal class NativeRecordMarshaler {
    private NativeFormatter formatter;
    /// <summary>
    /// Starts as sizeof(NativeRecord) and is what FillRecord writes into the record's Size, so
    /// changing it changes the size the record reports, not its real layout.
    /// </summary>
    internal Int32 RecordSize;

    public Guid RecordId;

    internal IntPtr NativeHandle;

    /// <summary>
    /// Must be non-null when FillRecord runs, because FillRecord reads Label.Length to decide how
    /// many bytes to copy.
    /// </summary>
    public String Label;

    /// <summary>
    /// sizeof on a struct needs an unsafe context; the result depends on pointer size because the
    /// record holds an IntPtr.
    /// </summary>
    public unsafe NativeRecordMarshaler() {
        RecordSize = sizeof(NativeRecord);
    }

    /// <summary>
    /// When this is null, FillRecord writes a zero FormatterPointer instead of allocating a header
    /// block.
    /// </summary>
    public NativeFormatter Formatter
    {
        get { return formatter; }
        set { formatter = value; }
    }

    /// <summary>
    /// Uses default sequential, blittable layout: Size at offset 0, Id at 4, FormatterPointer
    /// aligned to its own size, then the name bytes. In a 64-bit process that is 4 + 16 bytes, 4
    /// bytes of padding, the pointer at 24, names at 32 through 291, padded to 296 in all; in a
    /// 32-bit process the pointer sits at 20 and the total is 284.
    /// </summary>
    internal struct NativeRecord {
        public Int32 Size;
        public Guid Id;
        /// <summary>
        /// Is either zero or a block from AllocHGlobal holding one FormatterHeader copied in by
        /// FillRecord; the record owns that block until ReleaseFormatterData frees it.
        /// </summary>
        public IntPtr FormatterPointer;
        /// <summary>
        /// The NameByte fields form one contiguous run of 260 bytes. FillRecord pins the first one
        /// and writes through a pointer, so the copy depends on their declared order and on nothing
        /// being inserted among them.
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
        /// Frees the header block only when the pointer is non-zero, so records made by
        /// CreateRecord, or filled while Formatter was null, need no special case. FormatterPointer
        /// itself is left holding its old value.
        /// </summary>
        internal void ReleaseFormatterData() {
            if (FormatterPointer != IntPtr.Zero) {
                Marshal.FreeHGlobal(FormatterPointer);
            }
        }
    }

    /// <summary>
    /// Returns a record with only Size set; every other field is zero, so ReleaseFormatterData has
    /// nothing to free and a short label is followed by zero bytes.
    /// </summary>
    internal static unsafe NativeRecordMarshaler.NativeRecord CreateRecord() {
        return new NativeRecordMarshaler.NativeRecord { Size = sizeof(NativeRecord) };
    }

    /// <summary>
    /// Overwrites w's Size, Id, FormatterPointer and leading name bytes. A header block that w
    /// already pointed to is replaced, not freed, by this call.
    /// </summary>
    internal unsafe void FillRecord(ref NativeRecordMarshaler.NativeRecord w) {
        w.Size = RecordSize;
        w.Id = RecordId;
        IntPtr ptr = IntPtr.Zero;
        if (Formatter != null) {
            // The header is built in a local, filled by the formatter, then copied by value into
            // the new block with a raw pointer write, so later changes to Formatter do not reach
            // the record.
            ptr = Marshal.AllocHGlobal(sizeof(NativeFormatter.FormatterHeader));
            NativeFormatter.FormatterHeader z = new NativeFormatter.FormatterHeader();
            Formatter.FillHeader(ref z);
            *(NativeFormatter.FormatterHeader*)(void*)ptr = z;
        }
        w.FormatterPointer = ptr;
        // Makes a temporary ANSI copy of Label in global memory, converting it with the system
        // code page.
        IntPtr src = Marshal.StringToHGlobalAnsi(Label);
        // w may live inside a heap object such as an array element, so its address is pinned while
        // the bytes are written. For example, a Label of "abc" writes NameByte001 through
        // NameByte003 only.
        fixed(void* dst = &w.NameByte001) {
            // Copies Label.Length bytes, at most the 260 the buffer holds, so the terminator that
            // StringToHGlobalAnsi adds is not copied. Bytes past that count keep what w already
            // held, which is zero for a record made by CreateRecord.
            MemoryCopier.Copy((IntPtr)dst, src, Math.Min(Label.Length, 260));
        }
        // Frees the temporary copy once its bytes are in the record. After this, FormatterPointer
        // is the only unmanaged memory the record refers to.
        Marshal.FreeHGlobal(src);
    }
}
