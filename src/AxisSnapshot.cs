/*
 * Collects axis items in arrival order, then on Finish freezes them into an indexed array that
 * callers read as values scaled into -1..1.
 */
using System;
using Rewired;
using Rewired.Platforms;
using Rewired.Utils;
internal class AxisSnapshot : AxisHandler
{
	private System.Collections.Generic.List<ReportValueItem> pendingAxes;
	private ReportValueItem[] axes;
	private bool finished = false;

	public AxisSnapshot()
	{
		// Create temp list
		this.pendingAxes = new System.Collections.Generic.List<ReportValueItem>();
	}

	public override void AddAxis(ReportValueItem item)
	{
		this.pendingAxes.Add(item);
	}

	/// <summary>
	/// Valid only after Finish has built the array; an index outside it yields 0 rather than an
	/// error.
	/// </summary>
	public float GetNormalizedValue(int index)
	{
		if (index < 0 || index >= this.axes.Length)
		{
			return 0;
		}
		return this.NormalizeValue(this.axes[index].Value);
	}

	public int GetAxisType(int index)
	{
		if (index < 0 || index >= this.axes.Length)
		{
			return 0;
		}
		return (int)this.axes[index].CurrentValue;
	}

	public override void Finish()
	{
		if (this.finished)
		{
			return;
		}
		this.finished = true;

		// Convert the list to an array
		this.axes = this.pendingAxes.ToArray();

		this.pendingAxes = null;
	}

	/// <summary>
	/// Divides the magnitude by 65535 and reapplies the sign, so 32768 gives about 0.5 and -70000
	/// clamps to -1.
	/// </summary>
	private float NormalizeValue(int value)
	{
		if (value == 0)
		{
			return 0f;
		}

		// Normalize value to -1.0f to 1.0f
		return MathTools.Clamp(MathTools.Abs(value) / 65535f * MathTools.Sign((float)value), -1f, 1f);
	}
}
