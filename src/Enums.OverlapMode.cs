using System;


internal enum OverlapMode : int {
	NonOverlapped = 0,
	Overlapped = 1
}
