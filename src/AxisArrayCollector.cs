/// <summary>
/// Collects axes in the order they arrive, then on Finish turns them into a fixed array that is
/// read by index. Finish must run before either getter, because _axes is set only there. An index
/// outside the array reads as 0.
/// </summary>
internal class AxisArrayCollector : AxisCollectorBase {
    private System.Collections.Generic.List<HidValueItem> _pendingAxes;

    private HidValueItem[] _axes;

    private bool _isFinished;

    public AxisArrayCollector() {
        this._pendingAxes = new System.Collections.Generic.List<HidValueItem>();
    }

    public override void AddAxis(HidValueItem axis) {
        this._pendingAxes.Add(axis);
    }

    public float GetAxisValue(int index) {
        if (index < 0 || index >= this._axes.Length) {
            return 0f;
        }
        return this.Normalize(this._axes[index].Value);
    }

    public int GetAxisType(int index) {
        if (index >= 0 && index < this._axes.Length) {
            return (int)this._axes[index].CurrentValue;
        }
        return 0;
    }

    public override void Finish() {
        if (this._isFinished) {
            return;
        }
        this._isFinished = true;
        this._axes = this._pendingAxes.ToArray();
        this._pendingAxes = null;
    }

    private float Normalize(int value) {
        if (value == 0) {
            return 0f;
        }
        // Divides the magnitude by 65535, puts the sign back and clamps to [-1, 1]. For example,
        // -32768 gives about -0.5, and 70000 gives about 1.07, which clamps to 1.
        return Rewired.Utils.MathTools.Clamp(Rewired.Utils.MathTools.Abs(value) / 65535f * Rewired.Utils.MathTools.Sign(value), -1f, 1f);
    }
}
