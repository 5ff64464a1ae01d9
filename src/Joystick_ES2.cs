/*
 * Collects HID axis elements during setup and then freezes them with Finish, which must run before
 * any read because the read arrays are built only there. SimpleAxisSource keeps axes in the order
 * they were added and reads them by index, scaling values into -1..1. RawInputAxisSource puts
 * generic-desktop usages into named slots, where the first axis of each usage wins and at most two
 * sliders are kept. Everything else goes to an extra list, which is read through Other.
 */
using System.Collections.Generic;
using Rewired.Utils;
using Rewired.Platforms;
internal abstract class AxisSourceBase
{
public abstract void AddAxis(HidAxisElement axis);
public abstract void Finish();
}

internal class SimpleAxisSource : AxisSourceBase
{
/// <summary>
/// Axes wait here until Finish copies them into axes and nulls this list, so AddAxis calls belong
/// before Finish.
/// </summary>
private List<HidAxisElement> pendingAxes = new List<HidAxisElement>();
private HidAxisElement[] axes;
private bool finished;
public override void AddAxis(HidAxisElement axis)
{
pendingAxes.Add(axis);
}
public float GetAxisValue(int index)
{
// An index outside the finished array gives zero instead of throwing.
if (index < 0 || index >= axes.Length) { return 0.0f; }
return NormalizeAxisValue(axes[index].Value);
}
public int GetAxisRawValue(int index)
{
if (index < 0 || index >= axes.Length) { return 0; }
return (int)axes[index].RawValue;
}
public override void Finish()
{
if (!finished)
{
finished = true;
// The finished flag means a repeated Finish keeps the first snapshot.
axes = pendingAxes.ToArray();
pendingAxes = null;
}
}
private float NormalizeAxisValue(int value)
{
if (value == 0) { return 0.0f; }
// Scales by 65535 and keeps the sign. For example, 32767 gives about 0.5, -65535 gives -1, and
// anything beyond ±65535 clamps to ±1.
return MathTools.Clamp((MathTools.Abs(value) / 65535.0f) * MathTools.Sign(value), -1.0f, 1.0f);
}
}

internal class RawInputAxisSource : AxisSourceBase
{
private const int MaxSliders = 2;
private bool finished;
private List<HidAxisElement> pendingExtraAxes;
private int addedAxisCount;
private HidAxisElement xAxis;
private HidAxisElement yAxis;
private HidAxisElement zAxis;
private HidAxisElement rxAxis;
private HidAxisElement ryAxis;
private HidAxisElement rzAxis;
private readonly HidAxisElement[] sliders = new HidAxisElement[MaxSliders];
private HidAxisElement vxAxis;
private HidAxisElement vyAxis;
private HidAxisElement vzAxis;
private int sliderCount;
private HidAxisElement[] extraAxes;
/// <summary>
/// Counts only the extra axes, not the named slots, and is valid only after Finish.
/// </summary>
public int AxisCount { get { return extraAxes.Length; } }
public RawInputAxisSource()
{
pendingExtraAxes = new List<HidAxisElement>();
}
public override void AddAxis(HidAxisElement axis)
{
if (axis == null) { return; }
bool assigned = false;
// Axes on other usage pages, and duplicates of a slot already filled, fall through to the extra
// list.
if (axis.UsagePage == 1) // generic desktop
{
switch (axis.Usage)
{
case 48: // X
if (xAxis == null) { xAxis = axis; assigned = true; }
break;
case 49: // Y
if (yAxis == null) { yAxis = axis; assigned = true; }
break;
case 50: // Z
if (zAxis == null) { zAxis = axis; assigned = true; }
break;
case 51: // Rx
if (rxAxis == null) { rxAxis = axis; assigned = true; }
break;
case 52: // Ry
if (ryAxis == null) { ryAxis = axis; assigned = true; }
break;
case 53: // Rz
if (rzAxis == null) { rzAxis = axis; assigned = true; }
break;
case 54: // Slider
// A third or later slider is not slotted and goes to the extra list.
if (sliderCount < MaxSliders)
{
sliders[sliderCount] = axis;
sliderCount++;
assigned = true;
}
break;
case 64: // Vx
if (vxAxis == null) { vxAxis = axis; assigned = true; }
break;
case 65: // Vy
if (vyAxis == null) { vyAxis = axis; assigned = true; }
break;
case 66: // Vz
if (vzAxis == null) { vzAxis = axis; assigned = true; }
break;
}
}
if (!assigned)
{
pendingExtraAxes.Add(axis);
}
// Counts every non-null axis, whether it went to a slot or to the extra list.
addedAxisCount++;
}
public int ReadAxisValue(Rewired.Platforms.RawInputAxis axisType, int index)
{
switch (axisType)
{ // returns 0 for axes not present
case Rewired.Platforms.RawInputAxis.X:
return xAxis != null ? xAxis.Value : 0;
case Rewired.Platforms.RawInputAxis.Y:
return yAxis != null ? yAxis.Value : 0;
case Rewired.Platforms.RawInputAxis.Z:
return zAxis != null ? zAxis.Value : 0;
case Rewired.Platforms.RawInputAxis.RX:
return rxAxis != null ? rxAxis.Value : 0;
case Rewired.Platforms.RawInputAxis.RY:
return ryAxis != null ? ryAxis.Value : 0;
case Rewired.Platforms.RawInputAxis.RZ:
return rzAxis != null ? rzAxis.Value : 0;
case Rewired.Platforms.RawInputAxis.Slider0:
return sliders[0] != null ? sliders[0].Value : 0;
case Rewired.Platforms.RawInputAxis.Slider1:
return sliders[1] != null ? sliders[1].Value : 0;
case Rewired.Platforms.RawInputAxis.VX:
return vxAxis != null ? vxAxis.Value : 0;
case Rewired.Platforms.RawInputAxis.VY:
return vyAxis != null ? vyAxis.Value : 0;
case Rewired.Platforms.RawInputAxis.VZ:
return vzAxis != null ? vzAxis.Value : 0;
case Rewired.Platforms.RawInputAxis.Other:
// The index picks among the extra axes in the order they were added.
if (index < 0 || extraAxes.Length <= index) { return 0; }
return extraAxes[index] != null ? extraAxes[index].Value : 0;
default:
return 0;
}
}
public override void Finish()
{
if (!finished)
{
finished = true;
extraAxes = pendingExtraAxes.ToArray();
pendingExtraAxes = null;
}
}
}
