/*
 * Sorts value items passed to AddAxis into named slots chosen by usage and reads their current
 * values back by RawInputAxis kind. Items on usage page 1 fill each named slot once, with up to
 * two sliders. A repeat, an extra slider or any other usage goes to an indexed list instead.
 * Finish freezes that list into the array used by IndexedAxisCount and indexed reads, so adding
 * must happen before Finish and indexed access after it.
 */
using Rewired.Platforms;

internal class RawInputAxisTable : AxisTableBase {

    /// <summary>
    /// Sliders share a single usage, so this caps how many of them get named slots.
    /// </summary>
    const int _MAX_SLIDERS = 2;
    bool isFinalized;

    System.Collections.Generic.List<HidValueItem> _axesList;
    /// <summary>
    /// Counts every non-null item given to AddAxis, whether it took a named slot or went to the
    /// indexed list.
    /// </summary>
    int _axisCount;
    HidValueItem xAxis;
    HidValueItem yAxis;
    HidValueItem zAxis;
    HidValueItem xRotation;
    HidValueItem yRotation;
    HidValueItem zRotation;
    readonly HidValueItem[] _sliders;
    HidValueItem velocityX;
    HidValueItem velocityY;
    HidValueItem velocityZ;
    int _sliderCount;
    HidValueItem[] _axes;

    public int IndexedAxisCount { get { return _axes.Length; } }

    public RawInputAxisTable() {
        _sliders = new HidValueItem[_MAX_SLIDERS];
        _axesList = new System.Collections.Generic.List<HidValueItem>();
    }

    public override void AddAxis(HidValueItem axis) {
        if(axis == null) return;

        bool added = false;
        if(axis.UsagePage == 1) {
            switch(axis.Usage) {
                case 48: if(xAxis == null) { xAxis = axis; added = true; } break;
                case 49: if(yAxis == null) { yAxis = axis; added = true; } break;
                case 50: if(zAxis == null) { zAxis = axis; added = true; } break;
                case 51: if(xRotation == null) { xRotation = axis; added = true; } break;
                case 52: if(yRotation == null) { yRotation = axis; added = true; } break;
                case 53: if(zRotation == null) { zRotation = axis; added = true; } break;
                // Slots fill in arrival order, so the first slider becomes Slider1 and the second
                // Slider2.
                case 54: if(_sliderCount < _MAX_SLIDERS) { _sliders[_sliderCount++] = axis; added = true; } break;
                case 64: if(velocityX == null) { velocityX = axis; added = true; } break;
                case 65: if(velocityY == null) { velocityY = axis; added = true; } break;
                case 66: if(velocityZ == null) { velocityZ = axis; added = true; } break;
                default: break;
            }
        }
        // Example: a second item with usage 48 finds xAxis already set, so added stays false and
        // the item gets the next indexed position.
        if(!added) _axesList.Add(axis);
        _axisCount++;
    }

    public int GetRawValue(RawInputAxis axisType, int index) {
        switch(axisType) {
            // Each named kind reads 0 when its slot was never filled.
            case RawInputAxis.XAxis: return xAxis == null ? 0 : xAxis.Value;
            case RawInputAxis.YAxis: return yAxis == null ? 0 : yAxis.Value;
            case RawInputAxis.ZAxis: return zAxis == null ? 0 : zAxis.Value;
            case RawInputAxis.XRotation: return xRotation == null ? 0 : xRotation.Value;
            case RawInputAxis.YRotation: return yRotation == null ? 0 : yRotation.Value;
            case RawInputAxis.ZRotation: return zRotation == null ? 0 : zRotation.Value;
            case RawInputAxis.Slider1: return _sliders[0] == null ? 0 : _sliders[0].Value;
            case RawInputAxis.Slider2: return _sliders[1] == null ? 0 : _sliders[1].Value;
            case RawInputAxis.VelocityX: return velocityX == null ? 0 : velocityX.Value;
            case RawInputAxis.VelocityY: return velocityY == null ? 0 : velocityY.Value;
            case RawInputAxis.VelocityZ: return velocityZ == null ? 0 : velocityZ.Value;
            case RawInputAxis.Indexed:
                // An index outside the built array reads 0 rather than throwing.
                if(index < 0 || index >= _axes.Length) return 0;
                return _axes[index] == null ? 0 : _axes[index].Value;
            default: return 0;
        }
    }

    public override void Finish() {
        if(isFinalized) return;
        // The isFinalized guard makes repeat calls no-ops, so the array is built only once.
        _axes = _axesList.ToArray();
        _axesList = null;
        isFinalized = true;
    }
}
