/*
 * Gathers ReportAxis objects during setup and freezes them into an array on Finish. AddAxis must
 * come before Finish, because Finish drops the list. The readers need Finish first, because they
 * index the array. Later calls to Finish do nothing.
 */
using System.Collections.Generic;

internal abstract class AxisBuilder
{
    public abstract void AddAxis(ReportAxis axis);

    public abstract void Finish();
}

internal class ReportAxisCollector : AxisBuilder
{
    private List<ReportAxis> pendingAxes;
    private ReportAxis[] axes;
    private bool finished;

    public ReportAxisCollector()
    {
        pendingAxes = new List<ReportAxis>();
    }

    public override void AddAxis(ReportAxis axis)
    {
        pendingAxes.Add(axis);
    }

    public float GetValue(int index)
    {
        if (index >= 0 && index < axes.Length)
            return Normalize(axes[index].CalibratedValue);
        return 0;
    }

    public int GetRawValue(int index)
    {
        if (index < 0 || index >= axes.Length)
            return 0;
        return (int)axes[index].RawValue;
    }

    public override void Finish()
    {
        if (finished)
            return;
        finished = true;
        axes = pendingAxes.ToArray();
        pendingAxes = null;
    }

    private float Normalize(int value)
    {
        if (value == 0)
            return 0;
        // Dividing by 65535 maps the axis output onto -1..1, so 32767 gives about 0.5; the clamp
        // catches values scaled beyond the logical range.
        return Rewired.Utils.MathTools.Clamp((float)Rewired.Utils.MathTools.Abs(value) / 65535 * Rewired.Utils.MathTools.Sign(value), -1f, 1f);
    }
}
