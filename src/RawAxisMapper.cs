/*
 * Sorts incoming axis items into fixed named slots and an overflow list, then answers raw value
 * queries by axis kind. AddAxis puts an item from usage page 1 into its named slot if its usage
 * matches a known code and that slot is still empty. Every other item goes to the pending list,
 * including duplicates, unknown usages and a third slider. Finish turns that list into the extras
 * array, so AxisCount and extra lookups need Finish to have run first.
 */
using Rewired.Utils;
using Rewired;
using Rewired.Platforms;
internal class RawAxisMapper : AxisHandler
{
	private const int MaxSliders = 2;

	private bool finished = false;
	private System.Collections.Generic.List<ReportValueItem> pendingExtraAxes;
	/// <summary>
	/// Counts every non-null item passed to AddAxis, whether it landed in a named slot or in the
	/// extras.
	/// </summary>
	private int addedAxisCount;

	// Primary axes
	private ReportValueItem xAxis;
	private ReportValueItem yAxis;
	private ReportValueItem zAxis;
	private ReportValueItem rxAxis;
	private ReportValueItem ryAxis;
	private ReportValueItem rzAxis;
	/// <summary>
	/// Holds up to two slider items in arrival order, and sliderCount is the next free index.
	/// </summary>
	private ReportValueItem[] sliders;
	private ReportValueItem vxAxis;
	private ReportValueItem vyAxis;
	private ReportValueItem vzAxis;

	private int sliderCount;

	// Extra axes
	private ReportValueItem[] extraAxes;

	/// <summary>
	/// Counts only the extras, not the named slots.
	/// </summary>
	public int AxisCount
	{
		get
		{
			return this.extraAxes.Length;
		}
	}

	public RawAxisMapper()
	{
		this.sliders = new ReportValueItem[2];

		// Create temp list
		this.pendingExtraAxes = new System.Collections.Generic.List<ReportValueItem>();
	}

	public override void AddAxis(ReportValueItem item)
	{
		if (item == null)
		{
			return;
		}
		// Stays false unless a named slot took the item, and that is what routes the item to the
		// extras below.
		bool addingAxis = false;
		if (item.UsagePage == 1)
		{
			switch (item.Usage)
			{
				case 48:
					if (this.xAxis != null)
					{
						break;
					}
					this.xAxis = item;
					addingAxis = true;
					break;
				case 49:
					if (this.yAxis != null)
					{
						break;
					}
					this.yAxis = item;
					addingAxis = true;
					break;
				case 50:
					if (this.zAxis != null)
					{
						break;
					}
					this.zAxis = item;
					addingAxis = true;
					break;
				case 51:
					if (this.rxAxis != null)
					{
						break;
					}
					this.rxAxis = item;
					addingAxis = true;
					break;
				case 52:
					if (this.ryAxis != null)
					{
						break;
					}
					this.ryAxis = item;
					addingAxis = true;
					break;
				case 53:
					if (this.rzAxis != null)
					{
						break;
					}
					this.rzAxis = item;
					addingAxis = true;
					break;
				case 54:
					// Once both slider slots are filled, any further usage 54 item falls through
					// to the extras.
					if (this.sliderCount >= 2)
					{
						break;
					}
					this.sliders[this.sliderCount++] = item;
					addingAxis = true;
					break;
				case 64:
					if (this.vxAxis != null)
					{
						break;
					}
					this.vxAxis = item;
					addingAxis = true;
					break;
				case 65:
					if (this.vyAxis != null)
					{
						break;
					}
					this.vyAxis = item;
					addingAxis = true;
					break;
				case 66:
					if (this.vzAxis != null)
					{
						break;
					}
					this.vzAxis = item;
					addingAxis = true;
					break;
				default:
					break;
			}
		}

		// For example, with two usage 48 items, the first becomes xAxis and the second becomes
		// extras index 0.
		if (!addingAxis)
		{
			// Add to temp list for later consolidation
			this.pendingExtraAxes.Add(item);
		}

		// Count every axis added
		this.addedAxisCount++;
	}

	/// <summary>
	/// Each branch that finds no item for the requested axis breaks out and returns 0, so a missing
	/// axis reads the same as an item whose value is 0.
	/// </summary>
	public int GetRawValue(Rewired.Platforms.RawInputAxis axis, int index)
	{
		switch (axis)
		{
			case Rewired.Platforms.RawInputAxis.VZ:
				if (this.vzAxis == null)
				{
					break;
				}
				return this.vzAxis.Value;
			case Rewired.Platforms.RawInputAxis.Extra:
				// The index matters only for Extra. It must be non-negative and below the extras
				// length, and Finish must already have built the array.
				if (index < 0 || this.extraAxes.Length <= index || this.extraAxes[index] == null)
				{
					break;
				}
				return this.extraAxes[index].Value;
			case Rewired.Platforms.RawInputAxis.VX:
				if (this.vxAxis == null)
				{
					break;
				}
				return this.vxAxis.Value;
			case Rewired.Platforms.RawInputAxis.VY:
				if (this.vyAxis == null)
				{
					break;
				}
				return this.vyAxis.Value;
			case Rewired.Platforms.RawInputAxis.Slider1:
				if (this.sliders == null || this.sliders.Length <= 1 || this.sliders[1] == null)
				{
					break;
				}
				return this.sliders[1].Value;
			case Rewired.Platforms.RawInputAxis.X:
				if (this.xAxis == null)
				{
					break;
				}
				return this.xAxis.Value;
			case Rewired.Platforms.RawInputAxis.Y:
				if (this.yAxis == null)
				{
					break;
				}
				return this.yAxis.Value;
			case Rewired.Platforms.RawInputAxis.Z:
				if (this.zAxis == null)
				{
					break;
				}
				return this.zAxis.Value;
			case Rewired.Platforms.RawInputAxis.RX:
				if (this.rxAxis == null)
				{
					break;
				}
				return this.rxAxis.Value;
			case Rewired.Platforms.RawInputAxis.RY:
				if (this.ryAxis == null)
				{
					break;
				}
				return this.ryAxis.Value;
			case Rewired.Platforms.RawInputAxis.RZ:
				if (this.rzAxis == null)
				{
					break;
				}
				return this.rzAxis.Value;
			case Rewired.Platforms.RawInputAxis.Slider0:
				if (this.sliders == null || this.sliders.Length <= 0 || this.sliders[0] == null)
				{
					break;
				}
				return this.sliders[0].Value;
			default:
				break;
		}
		return 0;
	}

	/// <summary>
	/// The finished flag turns repeat calls into no-ops that keep the first extras array. The
	/// pending list is then dropped, so AddAxis must only be called before Finish.
	/// </summary>
	public override void Finish()
	{
		// Called after all config files are parsed

		if (this.finished)
		{
			return;
		}
		this.extraAxes = this.pendingExtraAxes.ToArray();

		// Delete the temp list
		this.pendingExtraAxes = null;

		this.finished = true;
	}
}
