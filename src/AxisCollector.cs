/*
 * Gathers HID axis elements in arrival order and, once Finish seals them into an array, serves
 * each one by position as a value scaled to -1..1 or as its integer key. AddAxis must come before
 * Finish, which drops the pending list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

internal class AxisCollector :
    AxisCollectorBase
{
    private List<HidAxisElement>
        pendingAxes;

    private bool
        finished;

    private HidAxisElement[]
        axes;

    public AxisCollector()
    {
        pendingAxes =
            new List<HidAxisElement>();
    }

    public override void AddAxis(HidAxisElement axisElement)
    {
        pendingAxes.Add(axisElement);
    }

    public float GetAxisValue(int index)
    {
        // Out-of-range indices yield 0 rather than throwing, but the axes array exists only after
        // Finish.
        if (index < 0 || index >= axes.Length)
            return 0.0f;
        return NormalizeValue(
            axes[index].Value);
    }

    public int GetAxisKey(int index)
    {
        if (index < 0 || index >= axes.Length)
            return 0;
        return (int) axes[index]
            .Key;
    }

    public override void Finish()
    {
        if (finished)
            return;
        finished = true;

        axes =
            pendingAxes.ToArray();
        pendingAxes = null;
    }

    /// <summary>
    /// Divides the magnitude by 65535 and restores the sign, so 32767 gives about 0.5 and 65535
    /// gives 1. Anything larger is clamped, so -70000 gives -1.
    /// </summary>
    private float NormalizeValue(int value)
    {
        if (value == 0)
            return 0f;

        return Rewired.Utils.MathTools.Clamp(
            Rewired.Utils.MathTools.Abs(value) / (float) UInt16.MaxValue *
            Rewired.Utils.MathTools.Sign(value), -1.0f, 1.0f);
    }
}
