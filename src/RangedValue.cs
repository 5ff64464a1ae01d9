/*
 * Holds an integer that can be read or written raw or as a 0..1 fraction. Every assignment through
 * either property raises ValueChanged, even when the value is unchanged.
 */
using System;
using Rewired.Utils;

internal class RangedValue
{
    private int rawValue;
    private int minimum;
    private int maximum;

    public event Action ValueChanged;

    public float NormalizedValue {
        get {
            return ToNormalized(rawValue);
        }
        set {
            rawValue = FromNormalized(value);
            if (ValueChanged != null) {
                ValueChanged();
            }
        }
    }

    public int RawValue {
        get {
            return rawValue;
        }
        set {
            rawValue = value;
            if (ValueChanged != null) {
                ValueChanged();
            }
        }
    }

    public RangedValue(int minimum, int maximum) {
        this.minimum = minimum;
        this.maximum = maximum;
    }

    private float ToNormalized(int value) {
        // This divides by maximum alone, ignoring minimum. With maximum 350, raw 175 gives 0.5 and
        // raw -100 clamps to 0.
        return MathTools.Clamp((float)value / maximum, 0f, 1f);
    }

    private int FromNormalized(float value) {
        return MathTools.Clamp((int)(value * maximum), minimum, maximum);
    }
}
