/*
 * Keeps HID axis elements in arrival order and reads them back by index, either raw or scaled to
 * the range -1 to 1. AddAxis queues elements until Finish freezes them into an array, which both
 * getters require.
 */
using System.Collections.Generic;
using Rewired.Utils;

internal class SimpleAxisBuilder : AxisBuilder
{
    List<HidAxisElement> _pendingAxes;
    HidAxisElement[] _axes;
    bool _finished;

    public SimpleAxisBuilder()
    {
        this._pendingAxes = new List<HidAxisElement>();
    }

    public override void AddAxis(HidAxisElement a)
    {
        this._pendingAxes.Add(a);
    }

    public float GetNormalizedValue(int a)
    {
        // An index outside the finished array returns 0 rather than throwing.
        if (a < 0 || a >= this._axes.Length)
        {
            return 0f;
        }
        return this.Normalize(this._axes[a].Value);
    }

    public int GetRawValue(int a)
    {
        if ((a < 0) || (a >= this._axes.Length))
        {
            return 0;
        }

        return (int)this._axes[a].RawValue;
    }

    public override void Finish()
    {
        if (this._finished)
        {
            return;
        }
        this._finished = true;
        this._axes = this._pendingAxes.ToArray();
        this._pendingAxes = null;
    }

    float Normalize(int a)
    {
        // Divides the magnitude by 65535, restores the sign and clamps to -1..1; 32767 gives about
        // 0.5, and -70000 gives -1.
        if (a == 0)
        {
            return 0f;
        }
        return MathTools.Clamp(MathTools.Abs(a) / 65535f * MathTools.Sign(a), -1f, 1f);
    }
}
