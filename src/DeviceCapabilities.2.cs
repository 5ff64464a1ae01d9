/*
 * Capability flags for a device; Gyro and the higher bits combine freely, so Gyro|Touch is 2560.
 */
using System;

[Flags]
internal enum DeviceCapabilities
{
	DefaultCapability = 0,
	NoCapabilities = 0,
	Buttons = 1,
	Axes = 2,
	Hats = 3,
	Rumble = 4,
	Sliders = 5,
	ExtendedMask = 255,
	Gyro = 512,
	Accelerometer = 1024,
	Touch = 2048,
	Battery = 4096,
	Wireless = 8192,
	Calibration = 16384,
	Diagnostics = 32768
}
