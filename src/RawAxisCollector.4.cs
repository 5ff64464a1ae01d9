/// <summary>
/// Sorts HID axis controls into fixed slots by Generic Desktop usage (usage page 1): X, Y, Z, RX,
/// RY, RZ, two sliders, VX, VY and VZ. Any other axis, an axis whose slot is already taken, or a
/// third slider goes into an overflow list instead. Finish turns that list into an array.
/// GetAxisValue then returns the slot's scaled value, or for Other the overflow entry at the given
/// index, and 0 when nothing is there. AddAxis calls belong before Finish, and Other lookups and
/// TotalAxisCount read the array that Finish creates.
/// </summary>
internal class RawAxisCollector : HidAxisBuilderBase
{
	private const int MaxSliderCount = 2;

	private bool isFinished;

	private System.Collections.Generic.List<HidAxisControl> otherAxesList;

	/// <summary>
	/// Counts every non-null axis passed to AddAxis, whether it filled a slot or went to overflow.
	/// </summary>
	private int axisCount;

	private HidAxisControl axisX;

	private HidAxisControl axisY;

	private HidAxisControl axisZ;

	private HidAxisControl axisRX;

	private HidAxisControl axisRY;

	private HidAxisControl axisRZ;

	/// <summary>
	/// Filled in arrival order, so the first slider seen becomes Slider0.
	/// </summary>
	private readonly HidAxisControl[] sliders;

	private HidAxisControl axisVX;

	private HidAxisControl axisVY;

	private HidAxisControl axisVZ;

	private int sliderCount;

	private HidAxisControl[] otherAxes;

	/// <summary>
	/// Counts only overflow axes, not slotted ones.
	/// </summary>
	public int TotalAxisCount
	{
		get
		{
			return otherAxes.Length;
		}
	}

	public RawAxisCollector()
	{
		sliders = new HidAxisControl[MaxSliderCount];
		otherAxesList = new System.Collections.Generic.List<HidAxisControl>();
	}

	public override void AddAxis(HidAxisControl a)
	{
		if (a == null)
		{
			return;
		}
		// Stays false when no free slot claims the axis. For example, a second 0x30 axis finds
		// axisX already set and goes to the overflow list.
		bool flag = false;
		if (a.usagePage == 1)
		{
			switch (a.usage)
			{
			case 0x30:
				if (axisX == null)
				{
					axisX = a;
					flag = true;
				}
				break;
			case 0x31:
				if (axisY == null)
				{
					axisY = a;
					flag = true;
				}
				break;
			case 0x32:
				if (axisZ == null)
				{
					axisZ = a;
					flag = true;
				}
				break;
			case 0x33:
				if (axisRX == null)
				{
					axisRX = a;
					flag = true;
				}
				break;
			case 0x34:
				if (axisRY == null)
				{
					axisRY = a;
					flag = true;
				}
				break;
			case 0x35:
				if (axisRZ == null)
				{
					axisRZ = a;
					flag = true;
				}
				break;
			case 0x36:
				// A third 0x36 slider fails this check and is kept as an overflow axis.
				if (sliderCount < MaxSliderCount)
				{
					sliders[sliderCount] = a;
					sliderCount++;
					flag = true;
				}
				break;
			case 0x40:
				if (axisVX == null)
				{
					axisVX = a;
					flag = true;
				}
				break;
			case 0x41:
				if (axisVY == null)
				{
					axisVY = a;
					flag = true;
				}
				break;
			case 0x42:
				if (axisVZ == null)
				{
					axisVZ = a;
					flag = true;
				}
				break;
			}
		}
		if (!flag)
		{
			otherAxesList.Add(a);
		}
		axisCount++;
	}

	/// <summary>
	/// The index b is read only for RawInputAxis.Other.
	/// </summary>
	public int GetAxisValue(Rewired.Platforms.RawInputAxis a, int b)
	{
		switch (a)
		{
		case Rewired.Platforms.RawInputAxis.X:
			if (axisX == null)
			{
				return 0;
			}
			return axisX.ScaledValue;
		case Rewired.Platforms.RawInputAxis.Y:
			if (axisY == null)
			{
				return 0;
			}
			return axisY.ScaledValue;
		case Rewired.Platforms.RawInputAxis.Z:
			if (axisZ == null)
			{
				return 0;
			}
			return axisZ.ScaledValue;
		case Rewired.Platforms.RawInputAxis.RX:
			if (axisRX == null)
			{
				return 0;
			}
			return axisRX.ScaledValue;
		case Rewired.Platforms.RawInputAxis.RY:
			if (axisRY == null)
			{
				return 0;
			}
			return axisRY.ScaledValue;
		case Rewired.Platforms.RawInputAxis.RZ:
			if (axisRZ == null)
			{
				return 0;
			}
			return axisRZ.ScaledValue;
		case Rewired.Platforms.RawInputAxis.Slider0:
			if (sliders[0] == null)
			{
				return 0;
			}
			return sliders[0].ScaledValue;
		case Rewired.Platforms.RawInputAxis.Slider1:
			if (sliders[1] == null)
			{
				return 0;
			}
			return sliders[1].ScaledValue;
		case Rewired.Platforms.RawInputAxis.VX:
			if (axisVX == null)
			{
				return 0;
			}
			return axisVX.ScaledValue;
		case Rewired.Platforms.RawInputAxis.VY:
			if (axisVY == null)
			{
				return 0;
			}
			return axisVY.ScaledValue;
		case Rewired.Platforms.RawInputAxis.VZ:
			if (axisVZ == null)
			{
				return 0;
			}
			return axisVZ.ScaledValue;
		case Rewired.Platforms.RawInputAxis.Other:
			// With three overflow axes, b = 3 or b = -1 returns 0.
			if (b < 0 || otherAxes.Length <= b)
			{
				return 0;
			}
			if (otherAxes[b] == null)
			{
				return 0;
			}
			return otherAxes[b].ScaledValue;
		default:
			return 0;
		}
	}

	public override void Finish()
	{
		// Repeated calls return early, which matters because the list is released below and
		// rebuilding from it would fail.
		if (isFinished)
		{
			return;
		}
		otherAxes = otherAxesList.ToArray();
		otherAxesList = null;
		isFinished = true;
	}
}
