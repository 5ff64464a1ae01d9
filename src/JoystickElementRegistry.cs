/*
 * Sorts HID axis reports into fixed slots by usage and keeps every leftover report in an ordered
 * list for lookup by index. AddReport is called once for each reported axis, then Finish turns the
 * leftovers into an array. GetAxisValue reads the current ScaledValue from whatever item a slot or
 * index holds, and returns 0 where nothing was assigned. All reports must be added before Finish,
 * because Finish drops the list that AddReport appends to.
 */
using System.Collections.Generic;
using Rewired.Platforms;

internal class JoystickElementRegistry : ReportSinkBase {

    /// <summary>
    /// Only reports on this usage page are matched against the usage constants below; a report on
    /// any other page goes straight to the leftover list.
    /// </summary>
    private const int UsagePageGenericDesktop = 1;
    private const int UsageX = 0x30;
    private const int UsageY = 0x31;
    private const int UsageZ = 0x32;
    private const int UsageRx = 0x33;
    private const int UsageRy = 0x34;
    private const int UsageRz = 0x35;
    private const int UsageSlider = 0x36;
    private const int UsageVx = 0x40;
    private const int UsageVy = 0x41;
    private const int UsageVz = 0x42;
    /// <summary>
    /// Capacity of _axisHat; a third slider report does not fit and is treated as a leftover.
    /// </summary>
    private const int SliderCount = 2;

    private bool _didPopulate;
    private List<HidAxisItem> _physicalAxesList;
    private int _xAxisCount;
    private HidAxisItem _axisX;
    private HidAxisItem _axisY;
    private HidAxisItem _axisZ;
    private HidAxisItem _axisRx;
    private HidAxisItem _axisRy;
    private HidAxisItem _axisRz;
    /// <summary>
    /// Holds the slider axes in arrival order, read back as Slider0 and Slider1.
    /// </summary>
    private readonly HidAxisItem[] _axisHat;
    private HidAxisItem _axisAccelX;
    private HidAxisItem _axisAccelY;
    private HidAxisItem _axisAccelZ;

    private int _hatCount;
    private HidAxisItem[] _physicalAxesArray;

    /// <summary>
    /// Valid only after Finish, since the array is assigned only there.
    /// </summary>
    public int FrozenElementCount { get { return _physicalAxesArray.Length; } }

    public JoystickElementRegistry() {
        _axisHat = new HidAxisItem[SliderCount];
        _physicalAxesList = new List<HidAxisItem>();
    }

    /// <summary>
    /// Each named slot keeps the first report with its usage; a repeat leaves autoAdd false and the
    /// report lands in the list. For example, the sequence X, X, Slider, Slider, Slider puts the
    /// second X at Other index 0 and the third slider at Other index 1.
    /// </summary>
    public override void AddReport(HidAxisItem physicalAxis) {
        if(physicalAxis == null) return;
        // Set when a named slot claims the report, which keeps it out of the leftover list.
        bool autoAdd = false;

        if(physicalAxis.usagePage == UsagePageGenericDesktop) {
            switch(physicalAxis.usage) {

                case UsageX:
                    if(_axisX == null) {
                        _axisX = physicalAxis;
                        autoAdd = true;
                    }
                    break;
                case UsageY:
                    if(_axisY == null) {
                        _axisY = physicalAxis;
                        autoAdd = true;
                    }
                    break;
                case UsageZ:
                    if(_axisZ == null) {
                        _axisZ = physicalAxis;
                        autoAdd = true;
                    }
                    break;
                case UsageRx:
                    if(_axisRx == null) {
                        _axisRx = physicalAxis;
                        autoAdd = true;
                    }
                    break;
                case UsageRy:
                    if(_axisRy == null) {
                        _axisRy = physicalAxis;
                        autoAdd = true;
                    }
                    break;
                case UsageRz:
                    if(_axisRz == null) {
                        _axisRz = physicalAxis;
                        autoAdd = true;
                    }
                    break;
                case UsageSlider:
                    if(_hatCount < SliderCount) {
                        _axisHat[_hatCount] = physicalAxis;
                        _hatCount++;
                        autoAdd = true;
                    }
                    break;
                case UsageVx:
                    if(_axisAccelX == null) {
                        _axisAccelX = physicalAxis;
                        autoAdd = true;
                    }
                    break;
                case UsageVy:
                    if(_axisAccelY == null) {
                        _axisAccelY = physicalAxis;
                        autoAdd = true;
                    }
                    break;
                case UsageVz:
                    if(_axisAccelZ == null) {
                        _axisAccelZ = physicalAxis;
                        autoAdd = true;
                    }
                    break;
                default:
                    break;
            }
        }

        if(!autoAdd) _physicalAxesList.Add(physicalAxis);

        // Counts every non-null report, whether a slot claimed it or not.
        _xAxisCount++;
    }

    /// <summary>
    /// index is read only for Other; the named axes ignore it.
    /// </summary>
    public int GetAxisValue(RawInputAxis axis, int index) {
        switch(axis) {
            case RawInputAxis.X: return _axisX != null ? _axisX.ScaledValue : 0;
            case RawInputAxis.Y: return _axisY != null ? _axisY.ScaledValue : 0;
            case RawInputAxis.Z: return _axisZ != null ? _axisZ.ScaledValue : 0;
            case RawInputAxis.Rx: return _axisRx != null ? _axisRx.ScaledValue : 0;
            case RawInputAxis.Ry: return _axisRy != null ? _axisRy.ScaledValue : 0;
            case RawInputAxis.Rz: return _axisRz != null ? _axisRz.ScaledValue : 0;
            case RawInputAxis.Slider0: return _axisHat[0] != null ? _axisHat[0].ScaledValue : 0;
            case RawInputAxis.Slider1: return _axisHat[1] != null ? _axisHat[1].ScaledValue : 0;
            case RawInputAxis.AccelX: return _axisAccelX != null ? _axisAccelX.ScaledValue : 0;
            case RawInputAxis.AccelY: return _axisAccelY != null ? _axisAccelY.ScaledValue : 0;
            case RawInputAxis.AccelZ: return _axisAccelZ != null ? _axisAccelZ.ScaledValue : 0;
            case RawInputAxis.Other:
                // Negative or past-the-end indices read as 0 instead of throwing.
                if(index < 0) return 0;
                if(_physicalAxesArray.Length <= index) return 0;
                return _physicalAxesArray[index] != null ? _physicalAxesArray[index].ScaledValue : 0;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Repeat calls return early, so the array is built once; AddReport must not be called after
    /// this, since the list is set to null below.
    /// </summary>
    public override void Finish() {
        if(_didPopulate) return;
        _physicalAxesArray = _physicalAxesList.ToArray();
        _physicalAxesList = null;
        _didPopulate = true;
    }
}
