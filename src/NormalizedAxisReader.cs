/*
 * Collects axes in AddAxis order, freezes them into an array on Finish, and reads each one by that
 * index, either raw or scaled to the range -1 to 1.
 */
using Rewired.Utils;
using System.Collections.Generic;

internal class NormalizedAxisReader : AxisBuilder
{
	private List<HidAxis> pendingAxes;
	private HidAxis[] axes;
	private bool finished;

	public NormalizedAxisReader()
	{
		pendingAxes = new List<HidAxis>();
	}

	public override void AddAxis(HidAxis a)
	{
		pendingAxes.Add(a);
	}

	public float GetNormalizedValue(int a)
	{
		if (a < 0 || a >= axes.Length)
		{
			return 0f;
		}
		return NormalizeValue(axes[a].Value);
	}

	public int GetRawValue(int a)
	{
		if (a < 0 || a >= axes.Length)
		{
			return 0;
		}
		return (int)axes[a].RawValue;
	}

	public override void Finish()
	{
		if (!finished)
		{
			finished = true;
			axes = pendingAxes.ToArray();
			pendingAxes = null;
		}
	}

	/// <summary>
	/// Divides the magnitude by 65535, restores the sign and clamps, so 32767 gives about 0.5,
	/// -65535 gives -1 and 70000 gives 1.
	/// </summary>
	private float NormalizeValue(int a)
	{
		if (a == 0)
		{
			return 0f;
		}
		return MathTools.Clamp(MathTools.Abs(a) / 65535f * MathTools.Sign(a), -1f, 1f);
	}
}
