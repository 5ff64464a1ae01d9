/*
 * Sorts incoming axes into fixed named slots by usage code, and later reads their current values
 * back by axis kind. Callers first pass each axis to AddAxis, then call Finish once. Finish
 * freezes every axis that found no slot into an array, which vendor-defined lookups then index by
 * position.
 */
using System.Collections.Generic;

/// <summary>
/// A sink receives axes one at a time through AddAxis and is then closed with Finish.
/// </summary>
internal abstract class AxisSinkBase
{
	public abstract void AddAxis(AxisControl axis);

	public abstract void Finish();
}
internal class GamepadAxisSink : AxisSinkBase
{
	private const int MaxSliders = 2;

	private bool finished;

	/// <summary>
	/// Holds axes that no named slot claimed, in arrival order. Finish turns this list into
	/// otherAxes and then drops it.
	/// </summary>
	private List<AxisControl> pendingAxes = new List<AxisControl>();

	private int addedCount;

	private AxisControl xAxis;

	private AxisControl yAxis;

	private AxisControl zAxis;

	private AxisControl rxAxis;

	private AxisControl ryAxis;

	private AxisControl rzAxis;

	/// <summary>
	/// Sliders fill in arrival order, and sliderCount tracks how many are filled.
	/// </summary>
	private readonly AxisControl[] sliders = new AxisControl[2];

	private AxisControl vxAxis;

	private AxisControl vyAxis;

	private AxisControl vzAxis;

	private int sliderCount;

	/// <summary>
	/// Set only by Finish, so AxisCount and vendor-defined reads depend on Finish having run.
	/// </summary>
	private AxisControl[] otherAxes;

	public int AxisCount => otherAxes.Length;

	public override void AddAxis(AxisControl axis)
	{
		if (axis == null)
		{
			return;
		}
		// Only the first axis with a given usage claims its slot. For example, a second usage-48
		// axis finds xAxis already set and goes to pendingAxes instead.
		bool assigned = false;
		if (axis.UsagePage == 1)
		{
			switch (axis.Usage)
			{
			case 48:
				if (xAxis == null)
				{
					xAxis = axis;
					assigned = true;
				}
				break;
			case 49:
				if (yAxis == null)
				{
					yAxis = axis;
					assigned = true;
				}
				break;
			case 50:
				if (zAxis == null)
				{
					zAxis = axis;
					assigned = true;
				}
				break;
			case 51:
				if (rxAxis == null)
				{
					rxAxis = axis;
					assigned = true;
				}
				break;
			case 52:
				if (ryAxis == null)
				{
					ryAxis = axis;
					assigned = true;
				}
				break;
			case 53:
				if (rzAxis == null)
				{
					rzAxis = axis;
					assigned = true;
				}
				break;
			case 54:
				// A third usage-54 axis finds sliderCount at 2, so it falls through to
				// pendingAxes.
				if (sliderCount < 2)
				{
					sliders[sliderCount] = axis;
					sliderCount++;
					assigned = true;
				}
				break;
			case 64:
				if (vxAxis == null)
				{
					vxAxis = axis;
					assigned = true;
				}
				break;
			case 65:
				if (vyAxis == null)
				{
					vyAxis = axis;
					assigned = true;
				}
				break;
			case 66:
				if (vzAxis == null)
				{
					vzAxis = axis;
					assigned = true;
				}
				break;
			}
		}
		if (!assigned)
		{
			pendingAxes.Add(axis);
		}
		addedCount++;
	}

	/// <summary>
	/// Returns the matching slot's Value, or 0 when that slot is empty or the kind is not listed.
	/// For VendorDefined, index counts among the unclaimed axes in their arrival order, and a
	/// negative or too-large index gives 0.
	/// </summary>
	public int GetAxisValue(Rewired.Platforms.RawInputAxis axis, int index)
	{
		switch (axis)
		{
		case Rewired.Platforms.RawInputAxis.X:
			if (xAxis == null)
			{
				return 0;
			}
			return xAxis.Value;
		case Rewired.Platforms.RawInputAxis.Y:
			if (yAxis == null)
			{
				return 0;
			}
			return yAxis.Value;
		case Rewired.Platforms.RawInputAxis.Z:
			if (zAxis == null)
			{
				return 0;
			}
			return zAxis.Value;
		case Rewired.Platforms.RawInputAxis.VX:
			if (vxAxis == null)
			{
				return 0;
			}
			return vxAxis.Value;
		case Rewired.Platforms.RawInputAxis.VY:
			if (vyAxis == null)
			{
				return 0;
			}
			return vyAxis.Value;
		case Rewired.Platforms.RawInputAxis.VZ:
			if (vzAxis == null)
			{
				return 0;
			}
			return vzAxis.Value;
		case Rewired.Platforms.RawInputAxis.Slider0:
			if (sliders[0] == null)
			{
				return 0;
			}
			return sliders[0].Value;
		case Rewired.Platforms.RawInputAxis.Slider1:
			if (sliders[1] == null)
			{
				return 0;
			}
			return sliders[1].Value;
		case Rewired.Platforms.RawInputAxis.RY:
			if (ryAxis == null)
			{
				return 0;
			}
			return ryAxis.Value;
		case Rewired.Platforms.RawInputAxis.RZ:
			if (rzAxis == null)
			{
				return 0;
			}
			return rzAxis.Value;
		case Rewired.Platforms.RawInputAxis.RX:
			if (rxAxis == null)
			{
				return 0;
			}
			return rxAxis.Value;
		case Rewired.Platforms.RawInputAxis.VendorDefined:
			if (index >= 0)
			{
				if (otherAxes.Length > index && otherAxes[index] != null)
				{
					return otherAxes[index].Value;
				}
				return 0;
			}
			break;
		}
		return 0;
	}

	public override void Finish()
	{
		// Later calls return early, so otherAxes keeps its first snapshot.
		if (finished)
		{
			return;
		}
		otherAxes = pendingAxes.ToArray();
		pendingAxes = null;
		finished = true;
	}
}
