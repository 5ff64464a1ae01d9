using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using Rewired.Utils;
using Rewired.Utils.Attributes;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils.Interfaces;

// Windows
	internal static class NativeStringReader {

			/// <summary>
			/// byte_count is in bytes, not characters. Zero or a negative count returns null.
			/// </summary>
			public static string ReadUnicodeString (IntPtr source, int byte_count) {
						string result = null;

						if (byte_count <= 0) return null;

						// If the last two bytes are zero, the text already ends in a UTF-16
						// terminator and is read in place. An embedded null character still cuts
						// the string short.
						if (byte_count >= 2 && Marshal.ReadByte (source, byte_count - 1) == 0 && Marshal.ReadByte (source, byte_count - 2) == 0) // don't need re-alloc
							{
								result = Marshal.PtrToStringUni (source);
				} else {
								// Two extra bytes hold the terminator. For example, 6 bytes of
								// text give an 8-byte buffer with zeros at bytes 6–7.
								IntPtr buffer = Marshal.AllocHGlobal (byte_count + 2);
								NativeTools.CopyMemory (source, buffer, 0, 0, byte_count, true);
								Marshal.WriteInt16 (buffer, byte_count, 0);
								result = Marshal.PtrToStringUni (buffer);
								Marshal.FreeHGlobal (buffer);
				}

						return result;
		}
}
