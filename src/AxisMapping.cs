/*
 * Sorts the axes passed to AddAxis into fixed named slots by usage page and usage, puts every
 * other axis in an extra list, and reads current values by RawInputAxis. AddAxis fills the slots
 * first come, first served. Finish then freezes the extra list into an array. ReadAxisValue uses
 * that array's indices for RawInputAxis.Custom, and AxisCount reports its length, so Finish must
 * run before either is used.
 */
using Rewired.Platforms;
using Rewired.Utils;
using System.Collections.Generic;

internal class AxisMapping : AxisBuilder
{
	private const int MaxSliders = 2;

	private bool finished;

	private List<HidAxis> extraAxes;

	private int addedAxisCount;

	private HidAxis xAxis;

	private HidAxis yAxis;

	private HidAxis zAxis;

	private HidAxis rxAxis;

	private HidAxis ryAxis;

	private HidAxis rzAxis;

	/// <summary>
	/// Holds up to MaxSliders slider axes in arrival order; sliderCount is the next free index.
	/// </summary>
	private readonly HidAxis[] sliders;

	private HidAxis vxAxis;

	private HidAxis vyAxis;

	private HidAxis vzAxis;

	private int sliderCount;

	private HidAxis[] extraAxisArray;

	/// <summary>
	/// Counts only the axes left in the extra array, not the named slots, and is valid only after
	/// Finish.
	/// </summary>
	public int AxisCount
	{
		get
		{
			return extraAxisArray.Length;
		}
	}

	public AxisMapping()
	{
		sliders = new HidAxis[MaxSliders];
		extraAxes = new List<HidAxis>();
	}

	/// <summary>
	/// A null axis is ignored and not counted. Only usage page 1 is matched, and each usage claims
	/// its slot only while the slot is empty, so a second axis with usage 48 goes to extraAxes and
	/// xAxis is left as it was.
	/// </summary>
	public override void AddAxis(HidAxis a)
	{
		if (a == null)
		{
			return;
		}
		bool assigned = false;
		if (a.UsagePage == 1)
		{
			switch (a.Usage)
			{
			case 48:
				if (xAxis == null)
				{
					xAxis = a;
					assigned = true;
				}
				break;
			case 49:
				if (yAxis == null)
				{
					yAxis = a;
					assigned = true;
				}
				break;
			case 50:
				if (zAxis == null)
				{
					zAxis = a;
					assigned = true;
				}
				break;
			case 51:
				if (rxAxis == null)
				{
					rxAxis = a;
					assigned = true;
				}
				break;
			case 52:
				if (ryAxis == null)
				{
					ryAxis = a;
					assigned = true;
				}
				break;
			case 53:
				if (rzAxis == null)
				{
					rzAxis = a;
					assigned = true;
				}
				break;
			case 54:
				// A third usage-54 axis finds sliderCount at 2 and falls through to extraAxes.
				if (sliderCount < MaxSliders)
				{
					sliders[sliderCount] = a;
					sliderCount++;
					assigned = true;
				}
				break;
			case 64:
				if (vxAxis == null)
				{
					vxAxis = a;
					assigned = true;
				}
				break;
			case 65:
				if (vyAxis == null)
				{
					vyAxis = a;
					assigned = true;
				}
				break;
			case 66:
				if (vzAxis == null)
				{
					vzAxis = a;
					assigned = true;
				}
				break;
			}
		}
		if (!assigned)
		{
			extraAxes.Add(a);
		}
		addedAxisCount++;
	}

	public int ReadAxisValue(RawInputAxis a, int b)
	{
		switch (a)
		{
		// Custom indexes the unassigned axes in the order they were added. For example, after a
		// duplicate usage 48 and then a page-2 axis, index 0 is the duplicate and index 1 is the
		// page-2 axis. An out-of-range index gives 0.
		case RawInputAxis.Custom:
			if (b < 0 || extraAxisArray.Length <= b || extraAxisArray[b] == null)
			{
				return 0;
			}
			return extraAxisArray[b].Value;
		// Each named case returns 0 when no axis claimed its slot.
		case RawInputAxis.X:
			if (xAxis == null)
			{
				return 0;
			}
			return xAxis.Value;
		case RawInputAxis.Y:
			if (yAxis == null)
			{
				return 0;
			}
			return yAxis.Value;
		case RawInputAxis.Z:
			if (zAxis == null)
			{
				return 0;
			}
			return zAxis.Value;
		case RawInputAxis.Rx:
			if (rxAxis == null)
			{
				return 0;
			}
			return rxAxis.Value;
		case RawInputAxis.Ry:
			if (ryAxis == null)
			{
				return 0;
			}
			return ryAxis.Value;
		case RawInputAxis.Rz:
			if (rzAxis == null)
			{
				return 0;
			}
			return rzAxis.Value;
		case RawInputAxis.Slider1:
			if (sliders[0] == null)
			{
				return 0;
			}
			return sliders[0].Value;
		case RawInputAxis.Slider2:
			if (sliders[1] == null)
			{
				return 0;
			}
			return sliders[1].Value;
		case RawInputAxis.Vx:
			if (vxAxis == null)
			{
				return 0;
			}
			return vxAxis.Value;
		case RawInputAxis.Vy:
			if (vyAxis == null)
			{
				return 0;
			}
			return vyAxis.Value;
		case RawInputAxis.Vz:
			if (vzAxis == null)
			{
				return 0;
			}
			return vzAxis.Value;
		default:
			return 0;
		}
	}

	/// <summary>
	/// The finished flag makes a repeat call keep the first array, and extraAxes is released once
	/// it has been copied.
	/// </summary>
	public override void Finish()
	{
		if (!finished)
		{
			extraAxisArray = extraAxes.ToArray();
			extraAxes = null;
			finished = true;
		}
	}
}
