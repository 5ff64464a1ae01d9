/*
 * Keeps per-device joystick state for the input manager. AxisProcessor copies another processor's
 * axis settings and rescales raw axis readings. DeltaTracker compares the current InputReport with
 * the last snapshot in which something changed. It stores the field-by-field difference and
 * records the time of that change. RecordBuffer holds a list of buffer segments, which starts
 * empty.
 */
using System.Collections.Generic;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IDirectInputSource
{
private partial class AxisProcessor
{
/// <summary>
/// Copies both report states and all four axis settings, so this processor treats readings exactly
/// like the source processor.
/// </summary>
public void CopyFrom(AxisProcessor other)
{
baseState.CopyFrom(other.baseState);
deltaState.CopyFrom(other.deltaState);
axisMin = other.axisMin;
axisMax = other.axisMax;
axisZero = other.axisZero;
axisTimeout = other.axisTimeout;
}

/// <summary>
/// Rescales a raw reading from the axisMin..axisMax span onto -65535..65535, so a value equal to
/// axisMin maps to -65535 and one equal to axisMax maps to 65535.
/// </summary>
private int RemapToRange(int value)
{
return Rewired.Utils.MathTools.ValueInNewRange(value, axisMin, axisMax, -65535, 65535);
}
}

/// <summary>
/// Works out what changed in an input report since the last snapshot in which a change was seen.
/// </summary>
private class DeltaTracker
{
/// <summary>
/// Set on every ComputeDelta call, even when nothing changed.
/// </summary>
private float sampleTime;
private InputReport currentState;
private InputReport previousState;
private InputReport deltaState;
private bool hasChanges;
/// <summary>
/// Holds the time passed to the last ComputeDelta call that found a change, not a duration.
/// </summary>
private float elapsedTime;

public InputReport CurrentState
{
get { return currentState; }
}

public InputReport DeltaState
{
get { return deltaState; }
}

public bool HasChanges
{
get { return hasChanges; }
}

public float ElapsedTime
{
get { return elapsedTime; }
}

/// <summary>
/// The passed report becomes the state that each ComputeDelta reads, and the snapshot and delta
/// start as fresh reports.
/// </summary>
public DeltaTracker(InputReport sourceState)
{
currentState = sourceState;
previousState = new InputReport();
deltaState = new InputReport();
}

/// <summary>
/// Each numeric field of the delta is current minus snapshot, so an axis that went from 100 to 40
/// gives -60.
/// </summary>
public void ComputeDelta(float time)
{
int i, j, k, m, n, s;
sampleTime = time;

// Array loops take their length from currentState and index the other two reports by it, so their
// arrays must be at least as long.
for (j = 0; j < currentState.PointOfViewControllers.Length; j++)
deltaState.PointOfViewControllers[j] = currentState.PointOfViewControllers[j] - previousState.PointOfViewControllers[j];
deltaState.VelocityY = currentState.VelocityY - previousState.VelocityY;
deltaState.VelocityZ = currentState.VelocityZ - previousState.VelocityZ;
deltaState.AngularVelocityX = currentState.AngularVelocityX - previousState.AngularVelocityX;
deltaState.AngularVelocityY = currentState.AngularVelocityY - previousState.AngularVelocityY;
deltaState.AngularVelocityZ = currentState.AngularVelocityZ - previousState.AngularVelocityZ;

for (m = 0; m < currentState.VelocitySliders.Length; m++)
deltaState.VelocitySliders[m] = currentState.VelocitySliders[m] - previousState.VelocitySliders[m];
for (n = 0; n < currentState.AccelerationSliders.Length; n++)
deltaState.AccelerationSliders[n] = currentState.AccelerationSliders[n] - previousState.AccelerationSliders[n];
// A button delta is true wherever the pressed state differs, so a press and a release both count
// as changes.
for (k = 0; k < currentState.Buttons.Length; k++)
deltaState.Buttons[k] = !(currentState.Buttons[k] == previousState.Buttons[k]);
deltaState.X = currentState.X - previousState.X;

for (s = 0; s < currentState.ForceSliders.Length; s++)
deltaState.ForceSliders[s] = currentState.ForceSliders[s] - previousState.ForceSliders[s];
deltaState.ForceX = currentState.ForceX - previousState.ForceX;
deltaState.ForceY = currentState.ForceY - previousState.ForceY;
deltaState.ForceZ = currentState.ForceZ - previousState.ForceZ;
deltaState.TorqueX = currentState.TorqueX - previousState.TorqueX;
deltaState.TorqueY = currentState.TorqueY - previousState.TorqueY;
deltaState.TorqueZ = currentState.TorqueZ - previousState.TorqueZ;
deltaState.RotationX = currentState.RotationX - previousState.RotationX;
deltaState.RotationY = currentState.RotationY - previousState.RotationY;
deltaState.RotationZ = currentState.RotationZ - previousState.RotationZ;

for (i = 0; i < currentState.Sliders.Length; i++)
deltaState.Sliders[i] = currentState.Sliders[i] - previousState.Sliders[i];
deltaState.AccelerationZ = currentState.AccelerationZ - previousState.AccelerationZ;
deltaState.AngularAccelerationX = currentState.AngularAccelerationX - previousState.AngularAccelerationX;
deltaState.Y = currentState.Y - previousState.Y;
deltaState.Z = currentState.Z - previousState.Z;
deltaState.AngularAccelerationY = currentState.AngularAccelerationY - previousState.AngularAccelerationY;
deltaState.AngularAccelerationZ = currentState.AngularAccelerationZ - previousState.AngularAccelerationZ;
deltaState.AccelerationX = currentState.AccelerationX - previousState.AccelerationX;
deltaState.AccelerationY = currentState.AccelerationY - previousState.AccelerationY;
deltaState.VelocityX = currentState.VelocityX - previousState.VelocityX;

// The snapshot moves forward only when something changed, and elapsedTime is then set to the given
// time. If no field changed, the snapshot already equals the current state, so the next call still
// compares against it.
hasChanges = HasDeltaChanges();
if (hasChanges)
{
elapsedTime = time;
previousState.CopyFrom(currentState);
}
}

/// <summary>
/// Copies the sample time, snapshot and delta from the other tracker. This tracker keeps its own
/// current state, change flag and elapsed time.
/// </summary>
public void CopyFrom(DeltaTracker other)
{
sampleTime = other.sampleTime;
previousState.CopyFrom(other.previousState);
deltaState.CopyFrom(other.deltaState);
}

/// <summary>
/// Returns true at the first non-zero delta field or changed button, and false only if every field
/// is zero. The order of the checks does not change the result.
/// </summary>
private bool HasDeltaChanges()
{
int i, j, k, m, n, s;
if (deltaState.Y != 0)
return true;
if (deltaState.Z != 0) return true;
if (deltaState.RotationX != 0) return true;
if (deltaState.RotationY != 0) return true;
if (deltaState.RotationZ != 0) return true;

for (i = 0; i < currentState.Sliders.Length; i++)
if (deltaState.Sliders[i] != 0)
return true;

for (j = 0; j < currentState.PointOfViewControllers.Length; j++)
if (deltaState.PointOfViewControllers[j] != 0) return true;
if (deltaState.VelocityX != 0) return true;
if (deltaState.VelocityY != 0) return true;
if (deltaState.VelocityZ != 0) return true;
if (deltaState.AngularVelocityX != 0) return true;
if (deltaState.AngularVelocityY != 0) return true;
if (deltaState.AngularVelocityZ != 0) return true;

for (k = 0; k < currentState.VelocitySliders.Length; k++)
if (deltaState.VelocitySliders[k] != 0)
return true;

for (m = 0; m < currentState.AccelerationSliders.Length; m++)
if (deltaState.AccelerationSliders[m] != 0)
return true;

for (n = 0; n < currentState.Buttons.Length; n++)
if (deltaState.Buttons[n])
return true;
if (deltaState.X != 0) return true;
if (deltaState.AngularAccelerationY != 0) return true;
if (deltaState.AngularAccelerationZ != 0) return true;
if (deltaState.ForceX != 0) return true;
if (deltaState.ForceY != 0) return true;
if (deltaState.ForceZ != 0) return true;
if (deltaState.TorqueX != 0) return true;
if (deltaState.TorqueY != 0) return true;
if (deltaState.TorqueZ != 0) return true;
if (deltaState.AccelerationX != 0) return true;
if (deltaState.AccelerationY != 0) return true;
if (deltaState.AccelerationZ != 0) return true;
if (deltaState.AngularAccelerationX != 0) return true;

for (s = 0; s < currentState.ForceSliders.Length; s++)
if (deltaState.ForceSliders[s] != 0)
return true;
return false;
}
}

private partial class RecordBuffer
{
/// <summary>
/// Starts empty in the constructor. Segments are added only by code outside this class.
/// </summary>
private System.Collections.Generic.List<JoystickInputManager.RecordBuffer.BufferSegment> records;
public RecordBuffer()
{
records = new System.Collections.Generic.List<JoystickInputManager.RecordBuffer.BufferSegment>();
}
}
}
