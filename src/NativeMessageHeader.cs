using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using Rewired.Utils;
using Rewired.Utils.Attributes;
using Rewired.Utils.Classes.Utility;

// Windows
	[StructLayout (LayoutKind.Sequential)]
	internal struct NativeMessageHeader
	{
			public ushort Kind;
			public ushort Flags;
			public int Timestamp;
			public IntPtr ExtraInfo;

			/// <summary>
			/// Two ushorts plus an int make 8 bytes, then the pointer follows. This gives 12 bytes
			/// on 32-bit and 16 bytes on 64-bit.
			/// </summary>
			static public int HeaderSize
		{
				get {
						return 8 + IntPtr.Size;
		}
		}
}
