/*
 * Lays out three integers, then settings and options, in declared order for interop marshalling.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.CompilerServices;

[StructLayout(LayoutKind.Sequential)]
internal struct ConfigBlock
{
	public int Index;
	public int Stride;
	public int Depth;
	public ConfigSettings Settings;
	public ConfigOptions Options;
}
