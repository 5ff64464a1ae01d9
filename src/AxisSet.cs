/*
 * Sorts incoming axis elements into fixed slots by usage code and reads their current values back
 * by axis identifier. AddAxis gives each slot the first matching element on usage page 1, and
 * usage 54 takes up to two. Every other element is queued, including later duplicates and elements
 * from other pages. Finish turns the queue into the additional-axes array, so it must run before
 * AxisCount or an AdditionalAxes lookup, since both read that array.
 */
using System.Collections.Generic;
using Rewired.Platforms;

internal abstract class AxisCollector
{
	public abstract void AddAxis(AxisElement axis);

	public abstract void Finish();
}
internal class BufferedAxisCollector : AxisCollector
{
	/// <summary>
	/// Makes Finish convert the queue only once; pendingAxes is null after that.
	/// </summary>
	private bool isFinished;
	private List<AxisElement> pendingAxes;
	private int addedCount;
	private AxisElement xAxis;
	private AxisElement yAxis;
	private AxisElement zAxis;
	private AxisElement rxAxis;
	private AxisElement ryAxis;
	private AxisElement rzAxis;
	/// <summary>
	/// Holds at most two usage-54 elements in arrival order; sliderCount is the next free index.
	/// </summary>
	private readonly AxisElement[] sliders;
	private AxisElement vxAxis;
	private AxisElement vyAxis;
	private AxisElement vzAxis;
	private int sliderCount;
	private AxisElement[] additionalAxes;

	public int AxisCount
	{
		get
		{
			return additionalAxes.Length;
		}
	}

	public BufferedAxisCollector()
	{
		sliders = new AxisElement[2];
		pendingAxes = new List<AxisElement>();
	}

	public override void AddAxis(AxisElement axis)
	{
		if (axis == null)
		{
			return;
		}
		// Set only when the axis takes a fixed slot. Otherwise it is queued, so a second usage-48
		// element ends up among the additional axes.
		bool flag = false;
		if (axis.UsagePage == 1)
		{
			switch (axis.Usage)
			{
			case 49:
				if (yAxis == null)
				{
					yAxis = axis;
					flag = true;
				}
				break;
			case 48:
				if (xAxis == null)
				{
					xAxis = axis;
					flag = true;
				}
				break;
			case 53:
				if (rzAxis == null)
				{
					rzAxis = axis;
					flag = true;
				}
				break;
			case 52:
				if (ryAxis == null)
				{
					ryAxis = axis;
					flag = true;
				}
				break;
			case 64:
				if (vxAxis == null)
				{
					vxAxis = axis;
					flag = true;
				}
				break;
			case 54:
				if (sliderCount < 2)
				{
					sliders[sliderCount] = axis;
					sliderCount++;
					flag = true;
				}
				break;
			case 51:
				if (rxAxis == null)
				{
					rxAxis = axis;
					flag = true;
				}
				break;
			case 50:
				if (zAxis == null)
				{
					zAxis = axis;
					flag = true;
				}
				break;
			case 65:
				if (vyAxis == null)
				{
					vyAxis = axis;
					flag = true;
				}
				break;
			case 66:
				if (vzAxis == null)
				{
					vzAxis = axis;
					flag = true;
				}
				break;
			}
		}
		if (!flag)
		{
			pendingAxes.Add(axis);
		}
		// Counts every non-null axis, whether it took a slot or was queued.
		addedCount++;
	}

	/// <summary>
	/// An empty slot returns 0. Index is read only for AdditionalAxes: with three queued axes,
	/// index 2 returns the third and index 3 or -1 returns 0.
	/// </summary>
	public int GetAxisValue(RawInputAxis axis, int index)
	{
		switch (axis)
		{
		case RawInputAxis.Axis_1:
			if (xAxis == null)
			{
				return 0;
			}
			return xAxis.Value;
		case RawInputAxis.Axis_2:
			if (yAxis == null)
			{
				return 0;
			}
			return yAxis.Value;
		case RawInputAxis.Axis_3:
			if (zAxis == null)
			{
				return 0;
			}
			return zAxis.Value;
		case RawInputAxis.Axis_4:
			if (rxAxis == null)
			{
				return 0;
			}
			return rxAxis.Value;
		case RawInputAxis.Axis_5:
			if (ryAxis == null)
			{
				return 0;
			}
			return ryAxis.Value;
		case RawInputAxis.Axis_6:
			if (rzAxis == null)
			{
				return 0;
			}
			return rzAxis.Value;
		case RawInputAxis.Axis_7:
			if (sliders[0] == null)
			{
				return 0;
			}
			return sliders[0].Value;
		case RawInputAxis.Axis_8:
			if (sliders[1] == null)
			{
				return 0;
			}
			return sliders[1].Value;
		case RawInputAxis.Axis_9:
			if (vxAxis == null)
			{
				return 0;
			}
			return vxAxis.Value;
		case RawInputAxis.Axis_10:
			if (vyAxis == null)
			{
				return 0;
			}
			return vyAxis.Value;
		case RawInputAxis.Axis_11:
			if (vzAxis == null)
			{
				return 0;
			}
			return vzAxis.Value;
		case RawInputAxis.AdditionalAxes:
		{
			if (index >= 0 && additionalAxes.Length > index)
			{
				if (additionalAxes[index] == null)
				{
					return 0;
				}
				return additionalAxes[index].Value;
			}
			return 0;
		}
		default:
			return 0;
		}
	}

	/// <summary>
	/// A repeated call keeps the array built by the first call.
	/// </summary>
	public override void Finish()
	{
		if (!isFinished)
		{
			additionalAxes = pendingAxes.ToArray();
			pendingAxes = null;
			isFinished = true;
		}
	}
}
