/// <summary>
/// Defines the add-then-Finish contract for axis tables. AxisValueTable keeps every item in
/// insertion order and, after Finish, returns each item's value scaled to a float or its raw code
/// by index.
/// </summary>
internal abstract class AxisTableBase {

    public abstract void AddAxis(HidValueItem axis);

    public abstract void Finish();
}

internal class AxisValueTable : AxisTableBase {

    System.Collections.Generic.List<HidValueItem> _axesList;
    HidValueItem[] _axes;
    bool isFinalized;

    public AxisValueTable() {
        _axesList = new System.Collections.Generic.List<HidValueItem>();
    }

    public override void AddAxis(HidValueItem axis) {
        _axesList.Add(axis);
    }

    public float GetAxisValue(int index) {
        if(index < 0 || index >= _axes.Length) return 0f;
        // An index outside the array returns 0.
        return ConvertAxisValue(_axes[index].Value);
    }

    public int GetAxisCode(int index) {
        if(index < 0 || index >= _axes.Length) return 0;
        // RawValue is cast to int, and an index outside the array gives 0.
        return (int)_axes[index].RawValue;
    }

    public override void Finish() {
        if(isFinalized) return;
        isFinalized = true;
        _axes = _axesList.ToArray();
        _axesList = null;
    }

    float ConvertAxisValue(int value) {
        if(value == 0) return 0f; // return if true zero to save on calculations
        // Example: 32768 gives about 0.5 and -65535 gives -1, while larger magnitudes clamp to
        // plus or minus 1.
        return Rewired.Utils.MathTools.Clamp(Rewired.Utils.MathTools.Abs(value) / 65535.0f * Rewired.Utils.MathTools.Sign(value), -1f, 1f);
    }
}
