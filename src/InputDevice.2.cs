/*
 * Abstract base with no behaviour that holds a public unsigned flags word and a double scale,
 * which derived input records such as the keyboard one inherit and can set freely.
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
using Object = System.Object;

internal abstract class InputDevice
{
	protected InputDevice()
	{
	}

	public uint Flags;

	public double Scale;
}
