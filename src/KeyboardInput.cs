/*
 * Keyboard event record with no logic of its own: it adds to the inherited flags and scale a
 * native device handle, message code, virtual key, integer timestamp, scan-code flags and key
 * state, all as public fields.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using UnityEngine;
using Rewired.UI.ControlMapper;
using Rewired.Integration.UnityUI;
using Rewired.Internal;
using Rewired;
using Rewired.Libraries.SharpDX.Windows.Forms;
using Rewired.Libraries.SharpDX.RawInput;

internal class KeyboardInput : InputDevice
{
	public KeyboardInput()
	{
	}

	public IntPtr DeviceHandle;

	public int MessageCode;

	public Keys VirtualKey;

	public int Timestamp;

	public ScanCodeFlags ScanFlags;

	public KeyState State;
}
