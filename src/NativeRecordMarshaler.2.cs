/*
 * Copies a managed record into a fixed-layout native struct for unmanaged code. MarshalTo writes
 * the size and id, then allocates an unmanaged header when a serializer is set, then copies Text
 * as ANSI bytes into an inline 260-byte area. The caller must later release the header through
 * FreeNativeBuffer on the filled struct.
 */
using System;
using System.Runtime.InteropServices;


  internal class NativeRecordMarshaler
  {
    /// <summary>
    /// When set, MarshalTo allocates a header block and lets this object fill it. When null, the
    /// record's NativeBuffer stays zero.
    /// </summary>
    public NativeSerializable Serializer {get {return serializer;} set {serializer = value;}} NativeSerializable serializer;
    /// <summary>
    /// StructSize is the byte size of NativeRecordBuffer, so the receiver can check which layout it
    /// was given. MarshalTo copies it into the record's first field.
    /// </summary>
    unsafe public NativeRecordMarshaler(){StructSize = sizeof(NativeRecordBuffer);}
    /// <summary>
    /// Returns a buffer with only its size field set and every other field at its default. It is
    /// ready to be passed to MarshalTo.
    /// </summary>
    unsafe internal static NativeRecordBuffer Create(){return new NativeRecordBuffer(){StructSize = sizeof(NativeRecordBuffer)};}
    internal int StructSize;
    public Guid RecordId;
    /// <summary>
    /// The caller owns the header allocation stored in record.NativeBuffer afterwards. The
    /// temporary ANSI string is released inside this method.
    /// </summary>
    unsafe internal void MarshalTo(ref NativeRecordBuffer record){
      record.StructSize = StructSize;
      record.RecordId = RecordId;
      IntPtr nativeBuffer = IntPtr.Zero;
      if (Serializer != null)
      {
        // The block is sized for exactly one header. The header is filled on the stack first and
        // then stored into the block with a single pointer write.
        nativeBuffer = Marshal.AllocHGlobal(sizeof(NativeSerializable.NativeSerializedHeader));
        NativeSerializable.NativeSerializedHeader header = new NativeSerializable.NativeSerializedHeader();
        Serializer.MarshalTo(ref header);
        *(NativeSerializable.NativeSerializedHeader*)(void*)nativeBuffer = header;}
      // This stays zero when no serializer is set, and FreeNativeBuffer relies on that to skip the
      // free.
      record.NativeBuffer = nativeBuffer;
      // The converted copy lives in unmanaged memory and is only needed as the source of the
      // inline copy below.
      IntPtr textPtr = Marshal.StringToHGlobalAnsi(Text);
      // The length is capped at TextCapacity - 1 to leave room for the terminating zero. For
      // example, a 300-character Text copies only 259 bytes. A null Text fails at this line.
      int textLength = Math.Min(Text.Length, TextCapacity - 1);
      // Only textLength bytes are copied from the start of the inline area, followed by a
      // terminating zero. The copy starts at the address of TextByte000, so it depends on
      // the byte fields being contiguous.
      fixed (byte* textField = &record.TextByte000) { MemoryHelper.CopyMemory((IntPtr)textField, textPtr, textLength); textField[textLength] = 0; }
      // The text now lives inside the record, so the temporary string can go.
      Marshal.FreeHGlobal(textPtr);
    }

    public string Text;
    /// <summary>
    /// This matches the 260 inline fields TextByte000 through TextByte259.
    /// </summary>
    private const int TextCapacity = 260;
    internal IntPtr NativeBuffer;
    /// <summary>
    /// Sequential layout keeps the declared field order. That places the text bytes after
    /// NativeBuffer as one contiguous block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct NativeRecordBuffer
    {
      public int StructSize;
      public Guid RecordId;
      public IntPtr NativeBuffer;

      /// <summary>
      /// Separate byte fields keep the text inside the struct rather than behind a reference.
      /// MarshalTo addresses them all through TextByte000.
      /// </summary>
      public byte TextByte000,TextByte001,TextByte002,TextByte003,TextByte004,TextByte005,TextByte006,TextByte007,TextByte008,TextByte009,TextByte010,TextByte011,TextByte012,TextByte013,TextByte014,TextByte015,TextByte016,TextByte017,TextByte018,TextByte019,TextByte020,TextByte021,TextByte022,TextByte023,TextByte024,TextByte025,TextByte026,TextByte027,TextByte028,TextByte029,TextByte030,TextByte031,TextByte032,TextByte033,TextByte034,TextByte035,TextByte036,TextByte037,TextByte038,TextByte039,TextByte040,TextByte041,TextByte042,TextByte043,TextByte044,TextByte045,TextByte046,TextByte047,TextByte048,TextByte049,TextByte050,TextByte051,TextByte052,TextByte053,TextByte054,TextByte055,TextByte056,TextByte057,TextByte058,TextByte059,TextByte060,TextByte061,TextByte062,TextByte063,TextByte064,TextByte065,TextByte066,TextByte067,TextByte068,TextByte069,TextByte070,TextByte071,TextByte072,TextByte073,TextByte074,TextByte075,TextByte076,TextByte077,TextByte078,TextByte079,TextByte080,TextByte081,TextByte082,TextByte083,TextByte084,TextByte085,TextByte086,TextByte087,TextByte088,TextByte089,TextByte090,TextByte091,TextByte092,TextByte093,TextByte094,TextByte095,TextByte096,TextByte097,TextByte098,TextByte099,TextByte100,TextByte101,TextByte102,TextByte103,TextByte104,TextByte105,TextByte106,TextByte107,TextByte108,TextByte109,TextByte110,TextByte111,TextByte112,TextByte113,TextByte114,TextByte115,TextByte116,TextByte117,TextByte118,TextByte119,TextByte120,TextByte121,TextByte122,TextByte123,TextByte124,TextByte125,TextByte126,TextByte127,TextByte128,TextByte129,TextByte130,TextByte131,TextByte132,TextByte133,TextByte134,TextByte135,TextByte136,TextByte137,TextByte138,TextByte139,TextByte140,TextByte141,TextByte142,TextByte143,TextByte144,TextByte145,TextByte146,TextByte147,TextByte148,TextByte149,TextByte150,TextByte151,TextByte152,TextByte153,TextByte154,TextByte155,TextByte156,TextByte157,TextByte158,TextByte159,TextByte160,TextByte161,TextByte162,TextByte163,TextByte164,TextByte165,TextByte166,TextByte167,TextByte168,TextByte169,TextByte170,TextByte171,TextByte172,TextByte173,TextByte174,TextByte175,TextByte176,TextByte177,TextByte178,TextByte179,TextByte180,TextByte181,TextByte182,TextByte183,TextByte184,TextByte185,TextByte186,TextByte187,TextByte188,TextByte189,TextByte190,TextByte191,TextByte192,TextByte193,TextByte194,TextByte195,TextByte196,TextByte197,TextByte198,TextByte199,TextByte200,TextByte201,TextByte202,TextByte203,TextByte204,TextByte205,TextByte206,TextByte207,TextByte208,TextByte209,TextByte210,TextByte211,TextByte212,TextByte213,TextByte214,TextByte215,TextByte216,TextByte217,TextByte218,TextByte219,TextByte220,TextByte221,TextByte222,TextByte223,TextByte224,TextByte225,TextByte226,TextByte227,TextByte228,TextByte229,TextByte230,TextByte231,TextByte232,TextByte233,TextByte234,TextByte235,TextByte236,TextByte237,TextByte238,TextByte239,TextByte240,TextByte241,TextByte242,TextByte243,TextByte244,TextByte245,TextByte246,TextByte247,TextByte248,TextByte249,TextByte250,TextByte251,TextByte252,TextByte253,TextByte254,TextByte255,TextByte256,TextByte257,TextByte258,TextByte259;

      /// <summary>
      /// This frees the header block from MarshalTo. The pointer is not reset afterwards, so call
      /// it once per marshaled record.
      /// </summary>
      internal void FreeNativeBuffer(){if (NativeBuffer != IntPtr.Zero) {Marshal.FreeHGlobal(NativeBuffer);}
      }
    }
  }
