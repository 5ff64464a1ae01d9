/*
 * Sorts bindings with usage page 1 into named slots by usage code: X through Rz, two slider slots
 * for usage 54, and Vx through Vz. Each slot keeps the first binding that reaches it. Every other
 * binding goes to a fallback list, including repeats, a third usage-54 binding and bindings from
 * other pages. Finish freezes that list into an array. GetAxisValue then returns a slot's raw
 * value, or for Other reads the frozen array by element index, and returns zero when the slot or
 * index is empty.
 */
using System.Collections.Generic;
using Rewired.Platforms;

internal class SlotAxisSource : AxisSource {
	const int _maxButtonCount = 2;
	bool _finished;
	List<Axis2> _mapsButton;
	int _axesAdded;
	Axis2 _axisX;
	Axis2 _axisY;
	Axis2 _axisZ;
	Axis2 _axisRx;
	Axis2 _axisRy;
	Axis2 _axisRz;
	/// <summary>
	/// Holds up to two usage-54 bindings in arrival order, which are served as Slider0 and Slider1.
	/// </summary>
	readonly Axis2[] _mapsCurrentlyUnusedButtons;
	Axis2 _axisVx;
	Axis2 _axisVy;
	Axis2 _axisVz;
	/// <summary>
	/// Next free index in _mapsCurrentlyUnusedButtons, which stops growing at _maxButtonCount.
	/// </summary>
	int _buttonsPopulated;
	Axis2[] _defaults;

	/// <summary>
	/// Counts only unslotted bindings and is valid only after Finish.
	/// </summary>
	public int AxisCount { get { return _defaults.Length; } }

	public SlotAxisSource() {
		_mapsCurrentlyUnusedButtons = new Axis2[_maxButtonCount];
		_mapsButton = new List<Axis2>();
	}

	public override void AddAxis(Axis2 axisBinding) {
		if (axisBinding == null) return;

		// Set when the binding took a slot; otherwise the binding falls through to the fallback
		// list.
		bool useRaw = false;
		if (axisBinding.usagePage == 1) {
			switch (axisBinding.usage) {
				case 48:
					if (_axisX == null) {
						_axisX = axisBinding;
						useRaw = true;
					}
					break;
				case 49:
					if (_axisY == null) {
						_axisY = axisBinding;
						useRaw = true;
					}
					break;
				case 50:
					if (_axisZ == null) {
						_axisZ = axisBinding;
						useRaw = true;
					}
					break;
				case 51:
					if (_axisRx == null) {
						_axisRx = axisBinding;
						useRaw = true;
					}
					break;
				case 52:
					if (_axisRy == null) {
						_axisRy = axisBinding;
						useRaw = true;
					}
					break;
				case 53:
					if (_axisRz == null) {
						_axisRz = axisBinding;
						useRaw = true;
					}
					break;
				case 54:
					if (_buttonsPopulated < _maxButtonCount) {
						_mapsCurrentlyUnusedButtons[_buttonsPopulated] = axisBinding;
						_buttonsPopulated++;
						useRaw = true;
					}
					break;
				case 64:
					if (_axisVx == null) {
						_axisVx = axisBinding;
						useRaw = true;
					}
					break;
				case 65:
					if (_axisVy == null) {
						_axisVy = axisBinding;
						useRaw = true;
					}
					break;
				case 66:
					if (_axisVz == null) {
						_axisVz = axisBinding;
						useRaw = true;
					}
					break;
			}
		}
		if (!useRaw) _mapsButton.Add(axisBinding);
		// Counts every non-null binding, whether slotted or not.
		_axesAdded++;
	}

	public int GetAxisValue(RawInputAxis axis, int elementIndex) {
		switch (axis) {
			case RawInputAxis.X:
				if (_axisX == null) return 0;
				return _axisX.rawValue;
			case RawInputAxis.Y:
				if (_axisY == null) return 0;
				return _axisY.rawValue;
			case RawInputAxis.Z:
				if (_axisZ == null) return 0;
				return _axisZ.rawValue;
			case RawInputAxis.Rx:
				if (_axisRx == null) return 0;
				return _axisRx.rawValue;
			case RawInputAxis.Ry:
				if (_axisRy == null) return 0;
				return _axisRy.rawValue;
			case RawInputAxis.Rz:
				if (_axisRz == null) return 0;
				return _axisRz.rawValue;
			case RawInputAxis.Slider0:
				if (_mapsCurrentlyUnusedButtons[0] == null) return 0;
				return _mapsCurrentlyUnusedButtons[0].rawValue;
			case RawInputAxis.Slider1:
				if (_mapsCurrentlyUnusedButtons[1] == null) return 0;
				return _mapsCurrentlyUnusedButtons[1].rawValue;
			case RawInputAxis.Vx:
				if (_axisVx == null) return 0;
				return _axisVx.rawValue;
			case RawInputAxis.Vy:
				if (_axisVy == null) return 0;
				return _axisVy.rawValue;
			case RawInputAxis.Vz:
				if (_axisVz == null) return 0;
				return _axisVz.rawValue;
			case RawInputAxis.Other:
				// Other indexes only the fallback array, so index 0 is the first unslotted
				// binding; Finish must already have run.
				if (elementIndex < 0) return 0;
				if (_defaults.Length <= elementIndex) return 0;
				if (_defaults[elementIndex] == null) return 0;
				return _defaults[elementIndex].rawValue;
			default:
				return 0;
		}
	}

	public override void Finish() {
		// Repeat calls return before touching the list, which is null after the first call.
		if (_finished) return; // only finish once
		_defaults = _mapsButton.ToArray();
		_mapsButton = null;
		_finished = true;
	}
}
