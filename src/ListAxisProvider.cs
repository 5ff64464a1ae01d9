/*
 * Gathers scaled HID axes in the order they are added, then freezes them into an array on Finish.
 * Reads by index return either the raw value or a value scaled into -1..1; both reads require
 * Finish to have run first.
 */
using System;
using System.Collections.Generic;
using Rewired.Utils;

internal class ListAxisProvider : AxisSourceBase {

    private List<HidScaledAxis> _axes;

    private HidScaledAxis[] _axesSorted;

    private bool _finished;

    public ListAxisProvider() : base() {
        _axes = new List<HidScaledAxis>();
    }

    public override void AddAxis(HidScaledAxis a) {
        _axes.Add(a);
    }

    public float GetAxisValue(int index) {
        // Out-of-range indexes yield 0 rather than throwing; _axesSorted is only set by Finish.
        if (index < 0 || index >= _axesSorted.Length) return 0.0f;
        return NormalizeAxisValue(_axesSorted[index].Value);
    }

    public int GetAxisRawValue(int index) {
        if (index < 0 || index >= _axesSorted.Length) return 0;
        return (int)_axesSorted[index].RawValue;
    }

    public override void Finish() {
        // Repeat calls return early, so the array is never rebuilt from the released list.
        if (_finished) return;
        _finished = true;
        _axesSorted = _axes.ToArray();
        _axes = null;
    }

    private float NormalizeAxisValue(int value) {
        if (value == 0) return 0.0f;
        // Magnitude over 65535 keeps the sign, e.g. -32768 gives about -0.5; anything beyond
        // ±65535 clamps to ±1.
        return MathTools.Clamp((MathTools.Abs(value) / (float)UInt16.MaxValue) * MathTools.Sign(value), -1.0f, 1.0f);
    }
}
