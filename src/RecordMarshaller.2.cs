/*
 * Converts a managed record, made of a size, an identifier, a title string and an optional writer,
 * into a fixed-layout native struct for unmanaged code. A caller sets the marshaller's fields and
 * then passes a NativeRecord, such as one from CreateNative, to FillNative by reference.
 * FillNative copies the size and identifier into it. It places the writer's native element in a
 * newly allocated unmanaged block and stores that block's address in the struct. It also copies
 * the title's ANSI bytes into the struct's inline 260-byte buffer. After that the element block
 * belongs to the filled struct and is released through its FreeElement method.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Nothing in FillNative is cached between calls, so one marshaller can fill several records, and
/// each record gets its own element allocation.
/// </summary>
internal class RecordMarshaller {
    RecordWriter writer;
    /// <summary>
    /// Copied verbatim into NativeRecord.Size, so a caller that changes it after construction
    /// changes the size reported to native code.
    /// </summary>
    internal int Size;
    public Guid Identifier;
    internal IntPtr ElementPointer = IntPtr.Zero;
    public string Title;
    /// <summary>
    /// Presets Size to the struct's full byte size, including any padding the layout adds around
    /// the Guid and pointer fields, so a default marshaller reports the true native size.
    /// </summary>
    public unsafe RecordMarshaller() {
        this.Size = sizeof(NativeRecord);
    }

    public RecordWriter Writer {
        get {
            return writer;
        }
        set {
            writer = value;
        }
    }
    /// <summary>
    /// Returns a record whose only non-zero field is Size. ElementPointer is therefore zero, which
    /// makes FreeElement a no-op on a record that was never filled.
    /// </summary>
    internal static unsafe NativeRecord CreateNative() {
        return new NativeRecord {
            Size = sizeof(NativeRecord),
        };
    }

    /// <summary>
    /// Overwrites the size, identifier, element pointer and title buffer of u. The struct is taken
    /// by ref so that the title bytes written through a pointer land in the caller's own copy.
    /// </summary>
    internal unsafe void FillNative(ref NativeRecord u) {
        u.Size = this.Size;
        u.Identifier = this.Identifier;
        // Stays zero when there is no writer, and FreeElement relies on that zero to skip the
        // release.
        var elementPointer = System.IntPtr.Zero;
        if (this.Writer != null) {
            // Sized to exactly one native element. AllocHGlobal does not clear the block, but the
            // whole struct is assigned into it below, so no uninitialised bytes remain.
            elementPointer = System.Runtime.InteropServices.Marshal.AllocHGlobal(sizeof(RecordWriter.NativeElement));
            // The element is built on the stack first, so the writer fills an ordinary struct, and
            // its bytes are copied into the unmanaged block in a single assignment.
            RecordWriter.NativeElement nativeElement = default(RecordWriter.NativeElement);
            this.Writer.FillNative(ref nativeElement);
            *(RecordWriter.NativeElement*)(void*)elementPointer = nativeElement;
        }

        // From here on the struct holds the only reference to the allocated block; it must later
        // be released with FreeElement on this same record.
        u.ElementPointer = elementPointer;
        // Title must not be null, because its ANSI copy is read below. The ANSI block is
        // only a staging copy and is freed again once its bytes are in the buffer.
        var titlePointer = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(this.Title);
        // Pins u, which may live inside a movable managed object, so the pointer stays valid
        // during the copy. Taking the address of TitleBuffer001 treats the 260 consecutive byte
        // fields as one array.
        fixed (void* buffer = &u.TitleBuffer001) {
            // Copies the ANSI bytes of Title, counted up to their terminating zero and at most 259
            // of them, into the buffer and then writes a terminating zero byte after them, so the
            // copy always fits in the 260 title bytes and no earlier, longer title's tail is read.
            var titleLength = 0;
            // For a title such as "Report", the loop stops at the zero after 6 bytes, so 6 bytes
            // are copied and index 6 gets the terminator. For a 300-character title it stops at
            // 259, so bytes 0 to 258 are copied and the last field, TitleBuffer260, becomes the
            // terminator.
            while (titleLength < 259 && ((byte*)titlePointer)[titleLength] != 0) { titleLength++; }
            // Copies only titleLength bytes, so buffer bytes past the terminator keep whatever the
            // record held before.
            MemoryCopier.Copy((IntPtr)buffer, titlePointer, titleLength);
            ((byte*)buffer)[titleLength] = 0;
        }

        // Runs after the fixed block, once the bytes have been copied; the unmanaged staging copy
        // is not needed afterwards.
        System.Runtime.InteropServices.Marshal.FreeHGlobal(titlePointer);
    }
    /// <summary>
    /// Native layout, in order: an int size, a Guid, the element pointer, then 260 inline title
    /// bytes. Structs are laid out sequentially by default, and FillNative depends on the title
    /// bytes being contiguous after TitleBuffer001. Reordering these fields, or inserting one among
    /// them, would change both the native layout and the pointer copy.
    /// </summary>
    internal struct NativeRecord {
        /// <summary>
        /// Filled from RecordMarshaller.Size, which is sizeof(NativeRecord) unless a caller changed
        /// it.
        /// </summary>
        public int Size;
        public Guid Identifier;
        /// <summary>
        /// Either zero or the address of an unmanaged NativeElement allocated by FillNative.
        /// </summary>
        public IntPtr ElementPointer;
        /// <summary>
        /// First of 260 title bytes. FillNative writes at most 259 ANSI bytes plus a terminating
        /// zero into this run of fields.
        /// </summary>
        public byte TitleBuffer001;
        public byte TitleBuffer002;
        public byte TitleBuffer003;
        public byte TitleBuffer004;
        public byte TitleBuffer005;
        public byte TitleBuffer006;
        public byte TitleBuffer007;
        public byte TitleBuffer008;
        public byte TitleBuffer009;
        public byte TitleBuffer010;
        public byte TitleBuffer011;
        public byte TitleBuffer012;
        public byte TitleBuffer013;
        public byte TitleBuffer014;
        public byte TitleBuffer015;
        public byte TitleBuffer016;
        public byte TitleBuffer017;
        public byte TitleBuffer018;
        public byte TitleBuffer019;
        public byte TitleBuffer020;
        public byte TitleBuffer021;
        public byte TitleBuffer022;
        public byte TitleBuffer023;
        public byte TitleBuffer024;
        public byte TitleBuffer025;
        public byte TitleBuffer026;
        public byte TitleBuffer027;
        public byte TitleBuffer028;
        public byte TitleBuffer029;
        public byte TitleBuffer030;
        public byte TitleBuffer031;
        public byte TitleBuffer032;
        public byte TitleBuffer033;
        public byte TitleBuffer034;
        public byte TitleBuffer035;
        public byte TitleBuffer036;
        public byte TitleBuffer037;
        public byte TitleBuffer038;
        public byte TitleBuffer039;
        public byte TitleBuffer040;
        public byte TitleBuffer041;
        public byte TitleBuffer042;
        public byte TitleBuffer043;
        public byte TitleBuffer044;
        public byte TitleBuffer045;
        public byte TitleBuffer046;
        public byte TitleBuffer047;
        public byte TitleBuffer048;
        public byte TitleBuffer049;
        public byte TitleBuffer050;
        public byte TitleBuffer051;
        public byte TitleBuffer052;
        public byte TitleBuffer053;
        public byte TitleBuffer054;
        public byte TitleBuffer055;
        public byte TitleBuffer056;
        public byte TitleBuffer057;
        public byte TitleBuffer058;
        public byte TitleBuffer059;
        public byte TitleBuffer060;
        public byte TitleBuffer061;
        public byte TitleBuffer062;
        public byte TitleBuffer063;
        public byte TitleBuffer064;
        public byte TitleBuffer065;
        public byte TitleBuffer066;
        public byte TitleBuffer067;
        public byte TitleBuffer068;
        public byte TitleBuffer069;
        public byte TitleBuffer070;
        public byte TitleBuffer071;
        public byte TitleBuffer072;
        public byte TitleBuffer073;
        public byte TitleBuffer074;
        public byte TitleBuffer075;
        public byte TitleBuffer076;
        public byte TitleBuffer077;
        public byte TitleBuffer078;
        public byte TitleBuffer079;
        public byte TitleBuffer080;
        public byte TitleBuffer081;
        public byte TitleBuffer082;
        public byte TitleBuffer083;
        public byte TitleBuffer084;
        public byte TitleBuffer085;
        public byte TitleBuffer086;
        public byte TitleBuffer087;
        public byte TitleBuffer088;
        public byte TitleBuffer089;
        public byte TitleBuffer090;
        public byte TitleBuffer091;
        public byte TitleBuffer092;
        public byte TitleBuffer093;
        public byte TitleBuffer094;
        public byte TitleBuffer095;
        public byte TitleBuffer096;
        public byte TitleBuffer097;
        public byte TitleBuffer098;
        public byte TitleBuffer099;
        public byte TitleBuffer100;
        public byte TitleBuffer101;
        public byte TitleBuffer102;
        public byte TitleBuffer103;
        public byte TitleBuffer104;
        public byte TitleBuffer105;
        public byte TitleBuffer106;
        public byte TitleBuffer107;
        public byte TitleBuffer108;
        public byte TitleBuffer109;
        public byte TitleBuffer110;
        public byte TitleBuffer111;
        public byte TitleBuffer112;
        public byte TitleBuffer113;
        public byte TitleBuffer114;
        public byte TitleBuffer115;
        public byte TitleBuffer116;
        public byte TitleBuffer117;
        public byte TitleBuffer118;
        public byte TitleBuffer119;
        public byte TitleBuffer120;
        public byte TitleBuffer121;
        public byte TitleBuffer122;
        public byte TitleBuffer123;
        public byte TitleBuffer124;
        public byte TitleBuffer125;
        public byte TitleBuffer126;
        public byte TitleBuffer127;
        public byte TitleBuffer128;
        public byte TitleBuffer129;
        public byte TitleBuffer130;
        public byte TitleBuffer131;
        public byte TitleBuffer132;
        public byte TitleBuffer133;
        public byte TitleBuffer134;
        public byte TitleBuffer135;
        public byte TitleBuffer136;
        public byte TitleBuffer137;
        public byte TitleBuffer138;
        public byte TitleBuffer139;
        public byte TitleBuffer140;
        public byte TitleBuffer141;
        public byte TitleBuffer142;
        public byte TitleBuffer143;
        public byte TitleBuffer144;
        public byte TitleBuffer145;
        public byte TitleBuffer146;
        public byte TitleBuffer147;
        public byte TitleBuffer148;
        public byte TitleBuffer149;
        public byte TitleBuffer150;
        public byte TitleBuffer151;
        public byte TitleBuffer152;
        public byte TitleBuffer153;
        public byte TitleBuffer154;
        public byte TitleBuffer155;
        public byte TitleBuffer156;
        public byte TitleBuffer157;
        public byte TitleBuffer158;
        public byte TitleBuffer159;
        public byte TitleBuffer160;
        public byte TitleBuffer161;
        public byte TitleBuffer162;
        public byte TitleBuffer163;
        public byte TitleBuffer164;
        public byte TitleBuffer165;
        public byte TitleBuffer166;
        public byte TitleBuffer167;
        public byte TitleBuffer168;
        public byte TitleBuffer169;
        public byte TitleBuffer170;
        public byte TitleBuffer171;
        public byte TitleBuffer172;
        public byte TitleBuffer173;
        public byte TitleBuffer174;
        public byte TitleBuffer175;
        public byte TitleBuffer176;
        public byte TitleBuffer177;
        public byte TitleBuffer178;
        public byte TitleBuffer179;
        public byte TitleBuffer180;
        public byte TitleBuffer181;
        public byte TitleBuffer182;
        public byte TitleBuffer183;
        public byte TitleBuffer184;
        public byte TitleBuffer185;
        public byte TitleBuffer186;
        public byte TitleBuffer187;
        public byte TitleBuffer188;
        public byte TitleBuffer189;
        public byte TitleBuffer190;
        public byte TitleBuffer191;
        public byte TitleBuffer192;
        public byte TitleBuffer193;
        public byte TitleBuffer194;
        public byte TitleBuffer195;
        public byte TitleBuffer196;
        public byte TitleBuffer197;
        public byte TitleBuffer198;
        public byte TitleBuffer199;
        public byte TitleBuffer200;
        public byte TitleBuffer201;
        public byte TitleBuffer202;
        public byte TitleBuffer203;
        public byte TitleBuffer204;
        public byte TitleBuffer205;
        public byte TitleBuffer206;
        public byte TitleBuffer207;
        public byte TitleBuffer208;
        public byte TitleBuffer209;
        public byte TitleBuffer210;
        public byte TitleBuffer211;
        public byte TitleBuffer212;
        public byte TitleBuffer213;
        public byte TitleBuffer214;
        public byte TitleBuffer215;
        public byte TitleBuffer216;
        public byte TitleBuffer217;
        public byte TitleBuffer218;
        public byte TitleBuffer219;
        public byte TitleBuffer220;
        public byte TitleBuffer221;
        public byte TitleBuffer222;
        public byte TitleBuffer223;
        public byte TitleBuffer224;
        public byte TitleBuffer225;
        public byte TitleBuffer226;
        public byte TitleBuffer227;
        public byte TitleBuffer228;
        public byte TitleBuffer229;
        public byte TitleBuffer230;
        public byte TitleBuffer231;
        public byte TitleBuffer232;
        public byte TitleBuffer233;
        public byte TitleBuffer234;
        public byte TitleBuffer235;
        public byte TitleBuffer236;
        public byte TitleBuffer237;
        public byte TitleBuffer238;
        public byte TitleBuffer239;
        public byte TitleBuffer240;
        public byte TitleBuffer241;
        public byte TitleBuffer242;
        public byte TitleBuffer243;
        public byte TitleBuffer244;
        public byte TitleBuffer245;
        public byte TitleBuffer246;
        public byte TitleBuffer247;
        public byte TitleBuffer248;
        public byte TitleBuffer249;
        public byte TitleBuffer250;
        public byte TitleBuffer251;
        public byte TitleBuffer252;
        public byte TitleBuffer253;
        public byte TitleBuffer254;
        public byte TitleBuffer255;
        public byte TitleBuffer256;
        public byte TitleBuffer257;
        public byte TitleBuffer258;
        public byte TitleBuffer259;
        /// <summary>
        /// Last title byte. It is only written when the title reaches the 259-byte cap, and then it
        /// receives the terminator.
        /// </summary>
        public byte TitleBuffer260;

        /// <summary>
        /// Releases the element block that FillNative allocated. Because NativeRecord is a value
        /// type, it must be called on the record that received the pointer (or on a copy holding
        /// the same pointer). Call it at most once per filled record, since ElementPointer is not
        /// reset to zero afterwards.
        /// </summary>
        internal void FreeElement() {
            // The zero check covers records filled without a writer and records from CreateNative
            // that were never filled.
            if (this.ElementPointer != IntPtr.Zero) { Marshal.FreeHGlobal(this.ElementPointer); }
        }
    }
}
