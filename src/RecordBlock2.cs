using System;
using System.Runtime.InteropServices;

/// <summary>
/// Record with a handle, a unique id and a managed label. RecordEntry below holds the same handle
/// and id followed by a fixed 260-character inline text buffer.
/// </summary>
internal struct RecordBlock2
{
	/// <summary>
	/// The entry is 0x228 bytes, so it is passed by ref rather than copied by value on each call.
	/// </summary>
	internal void ReadEntry(ref RecordBlock2.RecordEntry entry)
	{
	}

	public ObjectHandle Header; // 0x0
	/// <summary>
	/// A Guid is 16 bytes, placing Label at 0x10 + 0x10 = 0x20.
	/// </summary>
	public Guid Identifier; // 0x10
	/// <summary>
	/// Label is an object reference at 0x20, where the nested entry keeps its inline char buffer
	/// instead. The two structs share a prefix only up to 0x20.
	/// </summary>
	public string Label; // 0x20

	/// <summary>
	/// Sequential layout with CharSet.Unicode keeps the fields in declaration order and marshals
	/// each char as a 2-byte UTF-16 unit. The offsets below depend on both. Under an Ansi char set
	/// each slot would shrink to 1 byte, every offset past 0x20 would shift, and the 260-slot text
	/// area would shrink from 0x208 to 0x104 bytes. Do not reorder, add or remove fields.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	internal struct RecordEntry
	{
		/// <summary>
		/// Header and Identifier match the outer record's first two fields at the same offsets, 0x0
		/// and 0x10. Only the text area differs between the two layouts.
		/// </summary>
		public ObjectHandle Header; // 0x0
		/// <summary>
		/// A Guid is 16 bytes, so the text buffer starts right after it: 0x10 + 0x10 = 0x20.
		/// </summary>
		public Guid Identifier; // 0x10
		/// <summary>
		/// The text buffer is 260 separate char fields, not an array, so it stays inline in the
		/// struct without an unsafe fixed buffer. The slots run from 0x20 to 0x226, 2 bytes apart:
		/// 0x20 + 259 * 2 = 0x226. The struct therefore ends at 0x228, since 0x20 + 260 * 2 = 0x20
		/// + 0x208 = 0x228. Only this first slot is public. The other 259 sit directly after it, so
		/// the whole text is reachable from this field's address.
		/// </summary>
		public char BufferChar000; // 0x20
		private char BufferChar001; // 0x22
		private char BufferChar002; // 0x24
		private char BufferChar003; // 0x26
		private char BufferChar004; // 0x28
		private char BufferChar005; // 0x2A
		private char BufferChar006; // 0x2C
		private char BufferChar007; // 0x2E
		private char BufferChar008; // 0x30
		private char BufferChar009; // 0x32
		private char BufferChar010; // 0x34
		private char BufferChar011; // 0x36
		private char BufferChar012; // 0x38
		private char BufferChar013; // 0x3A
		private char BufferChar014; // 0x3C
		private char BufferChar015; // 0x3E
		private char BufferChar016; // 0x40
		private char BufferChar017; // 0x42
		private char BufferChar018; // 0x44
		private char BufferChar019; // 0x46
		private char BufferChar020; // 0x48
		private char BufferChar021; // 0x4A
		private char BufferChar022; // 0x4C
		private char BufferChar023; // 0x4E
		private char BufferChar024; // 0x50
		private char BufferChar025; // 0x52
		private char BufferChar026; // 0x54
		private char BufferChar027; // 0x56
		private char BufferChar028; // 0x58
		private char BufferChar029; // 0x5A
		private char BufferChar030; // 0x5C
		private char BufferChar031; // 0x5E
		private char BufferChar032; // 0x60
		private char BufferChar033; // 0x62
		private char BufferChar034; // 0x64
		private char BufferChar035; // 0x66
		private char BufferChar036; // 0x68
		private char BufferChar037; // 0x6A
		private char BufferChar038; // 0x6C
		private char BufferChar039; // 0x6E
		private char BufferChar040; // 0x70
		private char BufferChar041; // 0x72
		private char BufferChar042; // 0x74
		private char BufferChar043; // 0x76
		private char BufferChar044; // 0x78
		private char BufferChar045; // 0x7A
		private char BufferChar046; // 0x7C
		private char BufferChar047; // 0x7E
		private char BufferChar048; // 0x80
		private char BufferChar049; // 0x82
		private char BufferChar050; // 0x84
		private char BufferChar051; // 0x86
		private char BufferChar052; // 0x88
		private char BufferChar053; // 0x8A
		private char BufferChar054; // 0x8C
		private char BufferChar055; // 0x8E
		private char BufferChar056; // 0x90
		private char BufferChar057; // 0x92
		private char BufferChar058; // 0x94
		private char BufferChar059; // 0x96
		private char BufferChar060; // 0x98
		private char BufferChar061; // 0x9A
		private char BufferChar062; // 0x9C
		private char BufferChar063; // 0x9E
		private char BufferChar064; // 0xA0
		private char BufferChar065; // 0xA2
		private char BufferChar066; // 0xA4
		private char BufferChar067; // 0xA6
		private char BufferChar068; // 0xA8
		private char BufferChar069; // 0xAA
		private char BufferChar070; // 0xAC
		private char BufferChar071; // 0xAE
		private char BufferChar072; // 0xB0
		private char BufferChar073; // 0xB2
		private char BufferChar074; // 0xB4
		private char BufferChar075; // 0xB6
		private char BufferChar076; // 0xB8
		private char BufferChar077; // 0xBA
		private char BufferChar078; // 0xBC
		private char BufferChar079; // 0xBE
		private char BufferChar080; // 0xC0
		private char BufferChar081; // 0xC2
		private char BufferChar082; // 0xC4
		private char BufferChar083; // 0xC6
		private char BufferChar084; // 0xC8
		private char BufferChar085; // 0xCA
		private char BufferChar086; // 0xCC
		private char BufferChar087; // 0xCE
		private char BufferChar088; // 0xD0
		private char BufferChar089; // 0xD2
		private char BufferChar090; // 0xD4
		private char BufferChar091; // 0xD6
		private char BufferChar092; // 0xD8
		private char BufferChar093; // 0xDA
		private char BufferChar094; // 0xDC
		private char BufferChar095; // 0xDE
		private char BufferChar096; // 0xE0
		private char BufferChar097; // 0xE2
		private char BufferChar098; // 0xE4
		private char BufferChar099; // 0xE6
		private char BufferChar100; // 0xE8
		private char BufferChar101; // 0xEA
		private char BufferChar102; // 0xEC
		private char BufferChar103; // 0xEE
		private char BufferChar104; // 0xF0
		private char BufferChar105; // 0xF2
		private char BufferChar106; // 0xF4
		private char BufferChar107; // 0xF6
		private char BufferChar108; // 0xF8
		private char BufferChar109; // 0xFA
		private char BufferChar110; // 0xFC
		private char BufferChar111; // 0xFE
		private char BufferChar112; // 0x100
		private char BufferChar113; // 0x102
		private char BufferChar114; // 0x104
		private char BufferChar115; // 0x106
		private char BufferChar116; // 0x108
		private char BufferChar117; // 0x10A
		private char BufferChar118; // 0x10C
		private char BufferChar119; // 0x10E
		private char BufferChar120; // 0x110
		private char BufferChar121; // 0x112
		private char BufferChar122; // 0x114
		private char BufferChar123; // 0x116
		private char BufferChar124; // 0x118
		private char BufferChar125; // 0x11A
		private char BufferChar126; // 0x11C
		private char BufferChar127; // 0x11E
		private char BufferChar128; // 0x120
		private char BufferChar129; // 0x122
		private char BufferChar130; // 0x124
		private char BufferChar131; // 0x126
		private char BufferChar132; // 0x128
		private char BufferChar133; // 0x12A
		private char BufferChar134; // 0x12C
		private char BufferChar135; // 0x12E
		private char BufferChar136; // 0x130
		private char BufferChar137; // 0x132
		private char BufferChar138; // 0x134
		private char BufferChar139; // 0x136
		private char BufferChar140; // 0x138
		private char BufferChar141; // 0x13A
		private char BufferChar142; // 0x13C
		private char BufferChar143; // 0x13E
		private char BufferChar144; // 0x140
		private char BufferChar145; // 0x142
		private char BufferChar146; // 0x144
		private char BufferChar147; // 0x146
		private char BufferChar148; // 0x148
		private char BufferChar149; // 0x14A
		private char BufferChar150; // 0x14C
		private char BufferChar151; // 0x14E
		private char BufferChar152; // 0x150
		private char BufferChar153; // 0x152
		private char BufferChar154; // 0x154
		private char BufferChar155; // 0x156
		private char BufferChar156; // 0x158
		private char BufferChar157; // 0x15A
		private char BufferChar158; // 0x15C
		private char BufferChar159; // 0x15E
		private char BufferChar160; // 0x160
		private char BufferChar161; // 0x162
		private char BufferChar162; // 0x164
		private char BufferChar163; // 0x166
		private char BufferChar164; // 0x168
		private char BufferChar165; // 0x16A
		private char BufferChar166; // 0x16C
		private char BufferChar167; // 0x16E
		private char BufferChar168; // 0x170
		private char BufferChar169; // 0x172
		private char BufferChar170; // 0x174
		private char BufferChar171; // 0x176
		private char BufferChar172; // 0x178
		private char BufferChar173; // 0x17A
		private char BufferChar174; // 0x17C
		private char BufferChar175; // 0x17E
		private char BufferChar176; // 0x180
		private char BufferChar177; // 0x182
		private char BufferChar178; // 0x184
		private char BufferChar179; // 0x186
		private char BufferChar180; // 0x188
		private char BufferChar181; // 0x18A
		private char BufferChar182; // 0x18C
		private char BufferChar183; // 0x18E
		private char BufferChar184; // 0x190
		private char BufferChar185; // 0x192
		private char BufferChar186; // 0x194
		private char BufferChar187; // 0x196
		private char BufferChar188; // 0x198
		private char BufferChar189; // 0x19A
		private char BufferChar190; // 0x19C
		private char BufferChar191; // 0x19E
		private char BufferChar192; // 0x1A0
		private char BufferChar193; // 0x1A2
		private char BufferChar194; // 0x1A4
		private char BufferChar195; // 0x1A6
		private char BufferChar196; // 0x1A8
		private char BufferChar197; // 0x1AA
		private char BufferChar198; // 0x1AC
		private char BufferChar199; // 0x1AE
		private char BufferChar200; // 0x1B0
		private char BufferChar201; // 0x1B2
		private char BufferChar202; // 0x1B4
		private char BufferChar203; // 0x1B6
		private char BufferChar204; // 0x1B8
		private char BufferChar205; // 0x1BA
		private char BufferChar206; // 0x1BC
		private char BufferChar207; // 0x1BE
		private char BufferChar208; // 0x1C0
		private char BufferChar209; // 0x1C2
		private char BufferChar210; // 0x1C4
		private char BufferChar211; // 0x1C6
		private char BufferChar212; // 0x1C8
		private char BufferChar213; // 0x1CA
		private char BufferChar214; // 0x1CC
		private char BufferChar215; // 0x1CE
		private char BufferChar216; // 0x1D0
		private char BufferChar217; // 0x1D2
		private char BufferChar218; // 0x1D4
		private char BufferChar219; // 0x1D6
		private char BufferChar220; // 0x1D8
		private char BufferChar221; // 0x1DA
		private char BufferChar222; // 0x1DC
		private char BufferChar223; // 0x1DE
		private char BufferChar224; // 0x1E0
		private char BufferChar225; // 0x1E2
		private char BufferChar226; // 0x1E4
		private char BufferChar227; // 0x1E6
		private char BufferChar228; // 0x1E8
		private char BufferChar229; // 0x1EA
		private char BufferChar230; // 0x1EC
		private char BufferChar231; // 0x1EE
		private char BufferChar232; // 0x1F0
		private char BufferChar233; // 0x1F2
		private char BufferChar234; // 0x1F4
		private char BufferChar235; // 0x1F6
		private char BufferChar236; // 0x1F8
		private char BufferChar237; // 0x1FA
		private char BufferChar238; // 0x1FC
		private char BufferChar239; // 0x1FE
		private char BufferChar240; // 0x200
		private char BufferChar241; // 0x202
		private char BufferChar242; // 0x204
		private char BufferChar243; // 0x206
		private char BufferChar244; // 0x208
		private char BufferChar245; // 0x20A
		private char BufferChar246; // 0x20C
		private char BufferChar247; // 0x20E
		private char BufferChar248; // 0x210
		private char BufferChar249; // 0x212
		private char BufferChar250; // 0x214
		private char BufferChar251; // 0x216
		private char BufferChar252; // 0x218
		private char BufferChar253; // 0x21A
		private char BufferChar254; // 0x21C
		private char BufferChar255; // 0x21E
		private char BufferChar256; // 0x220
		private char BufferChar257; // 0x222
		private char BufferChar258; // 0x224
		/// <summary>
		/// Last of the 260 slots. Any text that fills every slot has no room left for a terminating
		/// zero inside this struct.
		/// </summary>
		private char BufferChar259; // 0x226
	}
}
