/*
 * Collects scaled axis items in arrival order and, after Finish turns them into an array, reports
 * each one by index as a float from -1 to 1, or 0 out of range.
 */
using System.Collections.Generic;

internal class RawAxisCollector : ControllerMapping
{
	private List<ScaledAxisItem> pendingAxes;

	private ScaledAxisItem[] axes;

	private bool isFinished;

	public RawAxisCollector()
	{
		this.pendingAxes = new List<ScaledAxisItem>();
	}

	public override void AddAxis(ScaledAxisItem item)
	{
		this.pendingAxes.Add(item);
	}

	public float GetAxisValue(int index)
	{
		if (index < 0 || index >= this.axes.Length)
		{
			return 0f;
		}
		return this.NormalizeValue(this.axes[index].Value);
	}

	public int GetAxisFlags(int index)
	{
		if (index < 0 || index >= this.axes.Length)
		{
			return 0;
		}
		return (int)this.axes[index].rawValue;
	}

	public override void Finish()
	{
		if (this.isFinished)
		{
			return;
		}
		this.axes = this.pendingAxes.ToArray();
		this.pendingAxes = null;
		this.isFinished = true;
	}

	/// <summary>
	/// Scales magnitude by 65535 and restores the sign: 32767 gives about 0.5, -65535 gives -1,
	/// larger values clamp.
	/// </summary>
	private float NormalizeValue(int value)
	{
		if (value == 0)
		{
			return 0f;
		}
		return Rewired.Utils.MathTools.Clamp(Rewired.Utils.MathTools.Abs(value) / 65535f * Rewired.Utils.MathTools.Sign(value), -1f, 1f);
	}
}
