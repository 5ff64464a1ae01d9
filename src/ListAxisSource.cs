/*
 * Collects axes in a list until Finish copies them into a fixed array. Index lookups then read
 * that array and return zero for any out-of-range index.
 */
using System.Collections.Generic;
using Rewired.Utils;

internal class ListAxisSource : AxisSource {
	private List<Axis2> _axes;
	private Axis2[] _defaults;
	private bool _finished;

	public ListAxisSource() {
		_axes = new List<Axis2>();
	}

	public override void AddAxis(Axis2 axis) {
		_axes.Add(axis);
	}

	/// <summary>
	/// Call Finish first, since _defaults is only assigned there.
	/// </summary>
	public float GetAxisValue(int index) {
		if (index < 0 || index >= _defaults.Length) return 0.0f;
		return _getAxisRawFromRawData(_defaults[index].rawValue);
	}

	public int GetAxisCode(int index) {
		if (index < 0 || index >= _defaults.Length) return 0;
		return (int)_defaults[index].code;
	}

	public override void Finish() {
		if (_finished) return; // only finish once
		_finished = true;
		_defaults = _axes.ToArray();
		_axes = null;
	}

	/// <summary>
	/// Scales a signed raw value by 65535 and clamps it to [-1, 1]; for example, 32768 gives about
	/// 0.5 and -65535 gives -1.
	/// </summary>
	private float _getAxisRawFromRawData(int index) {
		if (index == 0) return 0.0f;
		return MathTools.Clamp(MathTools.Abs(index) / (float)ushort.MaxValue * (float)MathTools.Sign(index), -1f, 1f);
	}
}
