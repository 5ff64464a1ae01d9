/*
 * Session bits; NoDownload is the sign bit, so values carrying it are negative.
 */
using System;

[Flags()]
internal enum SessionFlags : int {
	Solo = 1,
	NoDownload = -2147483648,
	None = 0,
}
