/*
 * Groups integer gain, offset and deadzone values with a response curve.
 */
using Rewired.HID;

internal struct AxisCalibration
{
    public int Gain;

    public int Offset;

    public int Deadzone;

    public CurveData Curve;
}
