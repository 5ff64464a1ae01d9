/*
 * Declares a stateless abstract base whose subclasses must each supply their own parameterless
 * Update method.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.IO.MemoryMappedFiles;
using System.Runtime.CompilerServices;
using UnityEngine;
using Rewired.Internal;
using Rewired;
using Rewired.Interfaces;

internal abstract class CalibrationData
{
	protected CalibrationData()
	{
	}

	public abstract void Update();
}
