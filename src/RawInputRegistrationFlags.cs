/*
 * Registration bits; CaptureMouse and NoHotKeys share 512, and NoLegacy 48 equals Exclude 16 plus
 * PageOnly 32.
 */
using System;

[Flags()]
internal enum ReportType : int {
	Remove = 1,
	Exclude = 16,
	PageOnly = 32,
	NoLegacy = 48,
	InputSink = 256,
	CaptureMouse = 512,
	NoHotKeys = 512,
	AppKeys = 1024,
	ExclusiveInputSink = 4096,
	DeviceNotify = 8192,
	None = 0,
}
