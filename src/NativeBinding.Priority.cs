using System;
using System.Runtime.InteropServices;


internal enum Priority : int {
	Unknown = 0,
	Lowest = 1,
	Low = 2,
	Normal = 3,
	High = 4,
}
