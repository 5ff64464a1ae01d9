using UnityEngine;
using System.Collections.Generic;
using Rewired.Utils;

/** <summary>Object containing axis data</summary> */
internal class AxisCollection : AxisCollectionBase {
	List<HidAxisItem> axisList;
	HidAxisItem[] axes;

	bool finished;

	public AxisCollection() {
		axisList = new List<HidAxisItem>();
	}

	public override void AddAxis(HidAxisItem axis) {
		axisList.Add(axis);
	}

	/// <summary>
	/// Gets an element's axis, normalized (-1 to +1)
	/// </summary>
	/// <param name="index">index of element in axes</param>
	public float GetNormalizedValue(int index) {
		// An out-of-range index reads as 0 rather than throwing.
		if(index < 0 || index >= axes.Length) return 0.0f;
		return Normalize(axes[index].Value);
	}

	public int GetRawValue(int index) {
		if(index < 0 || index >= axes.Length) return 0;
		// These are the unscaled report bits. Values above int.MaxValue come back negative.
		return (int)axes[index].rawValue;
	}

	/// <summary>
	/// Finish must run before any value is read, because axes is null until then. AddAxis fails
	/// after it, because the list is released.
	/// </summary>
	public override void Finish() {
		if(finished) return;
		finished = true;
		axes = axisList.ToArray();
		axisList = null;
	}

	private float Normalize(int value) {
		if(value == 0) return 0.0f;
		// Divides by 65535 to match HidAxisItem's output range, e.g. 32768 gives about 0.5.
		return MathTools.Clamp((MathTools.Abs(value) / 65535.0f) * MathTools.Sign((float)value), -1f, 1f); // assumes 16-bit range
	}
}
