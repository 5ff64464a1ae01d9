/*
 * Sorts incoming axes into fixed named slots by usage code and reports their current values,
 * either by slot or by index into a list of extra axes. Callers add axes through AddAxis, then
 * call Finish to turn the extra list into an array. AxisCount and the Other lookup read that
 * array, so they need Finish to have run. Each slot keeps the first axis that fits it.
 */
using System.Collections.Generic;

using Rewired.Platforms;

internal class RawInputAxisReader : InputAxisBase
{
	public int AxisCount
	{
		get
		{
			// Counts only the extra axes, not the filled fixed slots, and needs Finish to have run
			// first.
			return this.otherAxes.Length;
		}
	}

	public RawInputAxisReader()
	{
		this.sliders = new HidAxisItem[2];
		this.pendingOtherAxes = new List<HidAxisItem>();
	}

	/// <summary>
	/// Null axes are ignored. For example, a second axis with usage 48 finds xAxis already set, so
	/// it goes to the extra list.
	/// </summary>
	public override void AddAxis(HidAxisItem axis)
	{
		if (axis == null)
		{
			return;
		}
		bool assigned = false;
		// Only axes whose UsagePage is 1 can take a fixed slot. A later axis
		// whose slot is already taken, or a third slider, goes to the extra list instead.
		if (axis.UsagePage == 1)
		{
			ushort usage = axis.Usage;
			switch (usage)
			{
			case 48:
				if (this.xAxis == null)
				{
					this.xAxis = axis;
					assigned = true;
				}
				break;
			case 49:
				if (this.yAxis == null)
				{
					this.yAxis = axis;
					assigned = true;
				}
				break;
			case 50:
				if (this.zAxis == null)
				{
					this.zAxis = axis;
					assigned = true;
				}
				break;
			case 51:
				if (this.rxAxis == null)
				{
					this.rxAxis = axis;
					assigned = true;
				}
				break;
			case 52:
				if (this.ryAxis == null)
				{
					this.ryAxis = axis;
					assigned = true;
				}
				break;
			case 53:
				if (this.rzAxis == null)
				{
					this.rzAxis = axis;
					assigned = true;
				}
				break;
			case 54:
				if (this.sliderCount < 2)
				{
					// The post-increment writes at the current sliderCount and then advances it,
					// so the first slider becomes Slider0 and the second Slider1.
					this.sliders[this.sliderCount++] = axis;
					assigned = true;
				}
				break;
			case 64:
				if (this.vxAxis == null)
				{
					this.vxAxis = axis;
					assigned = true;
				}
				break;
			case 65:
				if (this.vyAxis == null)
				{
					this.vyAxis = axis;
					assigned = true;
				}
				break;
			case 66:
				if (this.vzAxis == null)
				{
					this.vzAxis = axis;
					assigned = true;
				}
				break;
			}
		}
		if (assigned)
		{
			this.assignedAxisCount++;
			return;
		}
		// This list is null after Finish, so any axis that lands here must be added before Finish
		// is called.
		this.pendingOtherAxes.Add(axis);
	}

	/// <summary>
	/// Returns 0 when the slot is empty or the index is out of range, so a missing axis reads the
	/// same as one at zero. For Other, the index follows the order in which the extra axes were
	/// added.
	/// </summary>
	public int GetAxisValue(RawInputAxis axis, int index)
	{
		switch (axis)
		{
		case RawInputAxis.Other:
			if (index >= 0 && this.otherAxes.Length > index && this.otherAxes[index] != null)
			{
				return this.otherAxes[index].Value;
			}
			break;
		case RawInputAxis.X:
			if (this.xAxis != null)
			{
				return this.xAxis.Value;
			}
			break;
		case RawInputAxis.Y:
			if (this.yAxis != null)
			{
				return this.yAxis.Value;
			}
			break;
		case RawInputAxis.Z:
			if (this.zAxis != null)
			{
				return this.zAxis.Value;
			}
			break;
		case RawInputAxis.RotationX:
			if (this.rxAxis != null)
			{
				return this.rxAxis.Value;
			}
			break;
		case RawInputAxis.RotationY:
			if (this.ryAxis != null)
			{
				return this.ryAxis.Value;
			}
			break;
		case RawInputAxis.RotationZ:
			if (this.rzAxis != null)
			{
				return this.rzAxis.Value;
			}
			break;
		case RawInputAxis.Slider0:
			if (this.sliders[0] != null)
			{
				return this.sliders[0].Value;
			}
			break;
		case RawInputAxis.Slider1:
			if (this.sliders[1] != null)
			{
				return this.sliders[1].Value;
			}
			break;
		case RawInputAxis.VelocityX:
			if (this.vxAxis != null)
			{
				return this.vxAxis.Value;
			}
			break;
		case RawInputAxis.VelocityY:
			if (this.vyAxis != null)
			{
				return this.vyAxis.Value;
			}
			break;
		case RawInputAxis.VelocityZ:
			if (this.vzAxis != null)
			{
				return this.vzAxis.Value;
			}
			break;
		}
		return 0;
	}

	/// <summary>
	/// Later calls do nothing. The first call copies the extra list into otherAxes and then drops
	/// the list.
	/// </summary>
	public override void Finish()
	{
		if (this.isFinished)
		{
			return;
		}
		this.otherAxes = this.pendingOtherAxes.ToArray();
		this.pendingOtherAxes = null;
		this.isFinished = true;
	}

	private bool isFinished;

	private List<HidAxisItem> pendingOtherAxes;

	private int assignedAxisCount;

	private HidAxisItem xAxis;

	private HidAxisItem yAxis;

	private HidAxisItem zAxis;

	private HidAxisItem rxAxis;

	private HidAxisItem ryAxis;

	private HidAxisItem rzAxis;

	private readonly HidAxisItem[] sliders;

	private HidAxisItem vxAxis;

	private HidAxisItem vyAxis;

	private HidAxisItem vzAxis;

	private const int MaxSliders = 2;

	private int sliderCount;

	private HidAxisItem[] otherAxes;
}
