/*
 * Collects HID axis elements in a list until Finish freezes them into an array, which GetValue and
 * GetRawValue then read by index. Finish must run before any read, since only it creates that
 * array, and AddAxis after Finish would reach the nulled list. Indices outside the array give
 * zero.
 */
using System.Collections.Generic;

internal abstract class AxisBuilder {
    public abstract void AddAxis(HidAxisElement pAxis);
    public abstract void Finish();
}

internal class AxisBuffer : AxisBuilder {
    private List<HidAxisElement> inputAxis;
    private HidAxisElement[] internalInputAxis;
    private bool finished;

    public AxisBuffer() {
        inputAxis = new List<HidAxisElement>();
    }

    public override void AddAxis(HidAxisElement pAxis) {
        inputAxis.Add(pAxis);
    }

    public float GetValue(int index) {
        if (index < 0) {
            return 0;
        }
        if (index >= internalInputAxis.Length) {
            return 0;
        }
        return AdjustValue(internalInputAxis[index].Value);
    }

    public int GetRawValue(int index) {
        if (index < 0) {
            return 0;
        }
        if (index >= internalInputAxis.Length) {
            return 0;
        }
        return (int)internalInputAxis[index].RawValue;
    }

    private float AdjustValue(int value) {
        if (value == 0) {
            return 0;
        }else {
            // Scales the value to the range -1 to 1, so 32768 gives about 0.5 and -65535 gives -1,
            // and any larger magnitude is clamped to ±1.
            return Rewired.Utils.MathTools.Clamp((Rewired.Utils.MathTools.Abs(value) / 65535.0f) * Rewired.Utils.MathTools.Sign(value), -1.0f, 1.0f);
        }
    }

    public override void Finish() {
        // Repeated calls return here, so the array is built only once.
        if (finished) {
            return;
        }
        finished = true;
        internalInputAxis = inputAxis.ToArray();
        inputAxis = null;
    }
}
