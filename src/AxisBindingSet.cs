/*
 * Sorts incoming scaled axis items into fixed named slots (X, Y, Z, three rotations, two sliders,
 * three velocities) by usage code and returns their raw integer values on request. AddAxis fills
 * each slot with the first matching item on the generic desktop usage page and queues everything
 * else as an extra axis. Finish freezes that queue into otherAxes, so every AddAxis call must come
 * before it, and the Other lookups and AxisCount read that array.
 */
using System.Collections.Generic;

internal class AxisBindingSet : ControllerMapping
{
	/// <summary>
	/// Sliders share one usage code, so they fill sliderAxes in arrival order up to this count.
	/// </summary>
	private const int MaxSliderCount = 2;

	private bool isFinished;

	private List<ScaledAxisItem> unassignedAxes;

	private int addedAxisCount;

	private ScaledAxisItem xAxis;

	private ScaledAxisItem yAxis;

	private ScaledAxisItem zAxis;

	private ScaledAxisItem rotationXAxis;

	private ScaledAxisItem rotationYAxis;

	private ScaledAxisItem rotationZAxis;

	private readonly ScaledAxisItem[] sliderAxes;

	private ScaledAxisItem velocityXAxis;

	private ScaledAxisItem velocityYAxis;

	private ScaledAxisItem velocityZAxis;

	private int sliderCount;

	/// <summary>
	/// Extra axes in the order they were added, built only by Finish.
	/// </summary>
	private ScaledAxisItem[] otherAxes;

	public int AxisCount
	{
		get
		{
			return this.otherAxes.Length;
		}
	}

	public AxisBindingSet()
	{
		this.sliderAxes = new ScaledAxisItem[MaxSliderCount];
		this.unassignedAxes = new List<ScaledAxisItem>();
	}

	public override void AddAxis(ScaledAxisItem item)
	{
		if (item == null)
		{
			return;
		}
		// Stays false for other usage pages, unknown usages and a usage whose slot is already
		// taken, so such items are kept as extra axes rather than dropped.
		bool assigned = false;
		if (item.UsagePage == (ushort)DeviceUsagePage.GenericDesktop)
		{
			switch (item.Usage)
			{
			case 48:
				if (this.xAxis == null)
				{
					this.xAxis = item;
					assigned = true;
				}
				break;
			case 49:
				if (this.yAxis == null)
				{
					this.yAxis = item;
					assigned = true;
				}
				break;
			case 50:
				if (this.zAxis == null)
				{
					this.zAxis = item;
					assigned = true;
				}
				break;
			case 51:
				if (this.rotationXAxis == null)
				{
					this.rotationXAxis = item;
					assigned = true;
				}
				break;
			case 52:
				if (this.rotationYAxis == null)
				{
					this.rotationYAxis = item;
					assigned = true;
				}
				break;
			case 53:
				if (this.rotationZAxis == null)
				{
					this.rotationZAxis = item;
					assigned = true;
				}
				break;
			case 54:
				// The first slider goes to index 0 and the second to index 1; once sliderCount is
				// 2, a third slider goes to unassignedAxes.
				if (this.sliderCount < MaxSliderCount)
				{
					this.sliderAxes[this.sliderCount] = item;
					this.sliderCount++;
					assigned = true;
				}
				break;
			case 64:
				if (this.velocityXAxis == null)
				{
					this.velocityXAxis = item;
					assigned = true;
				}
				break;
			case 65:
				if (this.velocityYAxis == null)
				{
					this.velocityYAxis = item;
					assigned = true;
				}
				break;
			case 66:
				if (this.velocityZAxis == null)
				{
					this.velocityZAxis = item;
					assigned = true;
				}
				break;
			}
		}
		if (!assigned)
		{
			this.unassignedAxes.Add(item);
		}
		this.addedAxisCount++;
	}

	/// <summary>
	/// Returns the bound item's current Value, or 0 when that slot was never filled; index matters
	/// only for RawInputAxis.Other, where an out-of-range index also gives 0.
	/// </summary>
	public int GetRawAxisValue(RawInputAxis axis, int index)
	{
		switch (axis)
		{
		case RawInputAxis.X:
			if (this.xAxis == null)
			{
				return 0;
			}
			return this.xAxis.Value;
		case RawInputAxis.Y:
			if (this.yAxis == null)
			{
				return 0;
			}
			return this.yAxis.Value;
		case RawInputAxis.Z:
			if (this.zAxis == null)
			{
				return 0;
			}
			return this.zAxis.Value;
		case RawInputAxis.RotationX:
			if (this.rotationXAxis == null)
			{
				return 0;
			}
			return this.rotationXAxis.Value;
		case RawInputAxis.RotationY:
			if (this.rotationYAxis == null)
			{
				return 0;
			}
			return this.rotationYAxis.Value;
		case RawInputAxis.RotationZ:
			if (this.rotationZAxis == null)
			{
				return 0;
			}
			return this.rotationZAxis.Value;
		case RawInputAxis.Slider0:
			if (this.sliderAxes[0] == null)
			{
				return 0;
			}
			return this.sliderAxes[0].Value;
		case RawInputAxis.Slider1:
			if (this.sliderAxes[1] == null)
			{
				return 0;
			}
			return this.sliderAxes[1].Value;
		case RawInputAxis.VelocityX:
			if (this.velocityXAxis == null)
			{
				return 0;
			}
			return this.velocityXAxis.Value;
		case RawInputAxis.VelocityY:
			if (this.velocityYAxis == null)
			{
				return 0;
			}
			return this.velocityYAxis.Value;
		case RawInputAxis.VelocityZ:
			if (this.velocityZAxis == null)
			{
				return 0;
			}
			return this.velocityZAxis.Value;
		case RawInputAxis.Other:
			if (index < 0 || this.otherAxes.Length <= index)
			{
				return 0;
			}
			if (this.otherAxes[index] == null)
			{
				return 0;
			}
			return this.otherAxes[index].Value;
		default:
			return 0;
		}
	}

	public override void Finish()
	{
		if (this.isFinished)
		{
			return;
		}
		// Nulling the list after copying leaves isFinished to turn a second Finish into a no-op.
		this.otherAxes = this.unassignedAxes.ToArray();
		this.unassignedAxes = null;
		this.isFinished = true;
	}
}
