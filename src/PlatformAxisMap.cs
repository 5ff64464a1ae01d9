/*
 * Sorts incoming axis descriptors into fixed slots and an overflow list, then reads their current
 * values by slot. AddAxis fills one field per generic-desktop usage (two for sliders) on a
 * first-come basis and sends every other descriptor to a temporary list. Finish freezes that list
 * into the custom array. GetMappedAxisValue then reads Value from the chosen slot or custom index,
 * giving 0 where nothing was stored. Calls must run as AddAxis, then Finish, then reads, because
 * Finish drops the list and the custom array exists only after it.
 */
using System.Collections.Generic;
using Rewired.Platforms;

internal class PlatformAxisMap : AxisSourceBase {

    private bool isFinished;

    /// <summary>
    /// Unmapped descriptors in arrival order; becomes null once Finish copies it into
    /// customAxisInfo.
    /// </summary>
    private List<__RawInputAxisInfo> tempAxisInfoList;
    /// <summary>
    /// Counts every non-null descriptor passed to AddAxis, mapped or not.
    /// </summary>
    private int tempAxisCount;
    private __RawInputAxisInfo tempXAxis;
    private __RawInputAxisInfo tempYAxis;
    private __RawInputAxisInfo tempZAxis;
    private __RawInputAxisInfo tempRxAxis;
    private __RawInputAxisInfo tempRyAxis;
    private __RawInputAxisInfo tempRzAxis;
    /// <summary>
    /// Holds up to two slider descriptors, filled in order through tempSliderCount.
    /// </summary>
    private readonly __RawInputAxisInfo[] tempSliders;
    private __RawInputAxisInfo tempVxAxis;
    private __RawInputAxisInfo tempVyAxis;
    private __RawInputAxisInfo tempVzAxis;
    private int tempSliderCount;
    /// <summary>
    /// Assigned only by Finish, so CustomAxisCount and the CustomAxis read need Finish to have run
    /// first.
    /// </summary>
    private __RawInputAxisInfo[] customAxisInfo;
    public int CustomAxisCount { get { return customAxisInfo.Length; } }

    public PlatformAxisMap() {
        tempSliders = new __RawInputAxisInfo[2];
        tempAxisInfoList = new List<__RawInputAxisInfo>();
    }

    public override void AddAxis(__RawInputAxisInfo info) {
        // A null descriptor is dropped without being counted.
        if(info == null) return;
        bool mapped = false;
        // Only usage page 1 is matched against the slots; descriptors on any other page go
        // straight to the custom list.
        if(info.UsagePage == 1) { // generic desktop
            switch(info.UsageId) {
                case 0x30: // X axis
                    // Each slot keeps the first matching descriptor; a later duplicate leaves
                    // mapped false and falls to the custom list.
                    if(tempXAxis == null) {
                        tempXAxis = info;
                        mapped = true;
                    }
                    break;
                case 0x31: // Y axis
                    if(tempYAxis == null) {
                        tempYAxis = info;
                        mapped = true;
                    }
                    break;
                case 0x32: // Z axis
                    if(tempZAxis == null) {
                        tempZAxis = info;
                        mapped = true;
                    }
                    break;
                case 0x33: // rX axis
                    if(tempRxAxis == null) {
                        tempRxAxis = info;
                        mapped = true;
                    }
                    break;
                case 0x34: // rY axis
                    if(tempRyAxis == null) {
                        tempRyAxis = info;
                        mapped = true;
                    }
                    break;
                case 0x35: // rZ axis
                    if(tempRzAxis == null) {
                        tempRzAxis = info;
                        mapped = true;
                    }
                    break;
                case 0x36: // slider
                    // A third slider overflows, e.g. sliders A, B, C give Slider0 = A, Slider1 = B
                    // and C as a custom axis.
                    if(tempSliderCount < 2) {
                        tempSliders[tempSliderCount] = info;
                        tempSliderCount++;
                        mapped = true;
                    }
                    break;
                case 0x40: // vX axis
                    if(tempVxAxis == null) {
                        tempVxAxis = info;
                        mapped = true;
                    }
                    break;
                case 0x41: // vY axis
                    if(tempVyAxis == null) {
                        tempVyAxis = info;
                        mapped = true;
                    }
                    break;
                case 0x42: // vZ axis
                    if(tempVzAxis == null) {
                        tempVzAxis = info;
                        mapped = true;
                    }
                    break;
                default:
                    break;
            }
        }
        // Custom indices follow the arrival order of unmapped descriptors: for X, X, Z the second
        // X becomes custom index 0.
        if(!mapped) tempAxisInfoList.Add(info);
        tempAxisCount++;
    }

    /// <summary>
    /// index is read only for CustomAxis; each fixed slot returns its descriptor's Value or 0 when
    /// empty, so a missing axis reads the same as a zero value.
    /// </summary>
    public int GetMappedAxisValue(RawInputAxis axis, int index) {
        switch(axis) {
            case RawInputAxis.XAxis:
                return (tempXAxis == null) ? 0 : tempXAxis.Value;
            case RawInputAxis.YAxis:
                return (tempYAxis == null) ? 0 : tempYAxis.Value;
            case RawInputAxis.ZAxis:
                return (tempZAxis == null) ? 0 : tempZAxis.Value;
            case RawInputAxis.RXAxis:
                return (tempRxAxis == null) ? 0 : tempRxAxis.Value;
            case RawInputAxis.RYAxis:
                return (tempRyAxis == null) ? 0 : tempRyAxis.Value;
            case RawInputAxis.RZAxis:
                return (tempRzAxis == null) ? 0 : tempRzAxis.Value;
            case RawInputAxis.Slider0:
                return (tempSliders[0] == null) ? 0 : tempSliders[0].Value;
            case RawInputAxis.Slider1:
                return (tempSliders[1] == null) ? 0 : tempSliders[1].Value;
            case RawInputAxis.VXAxis:
                return (tempVxAxis == null) ? 0 : tempVxAxis.Value;
            case RawInputAxis.VYAxis:
                return (tempVyAxis == null) ? 0 : tempVyAxis.Value;
            case RawInputAxis.VZAxis:
                return (tempVzAxis == null) ? 0 : tempVzAxis.Value;
            case RawInputAxis.CustomAxis:
                // Negative or out-of-range indices and null entries yield 0.
                return (index >= 0 && customAxisInfo.Length > index && customAxisInfo[index] != null) ? customAxisInfo[index].Value : 0;
            default:
                return 0;
        }
    }

    public override void Finish() {
        // Repeat calls return early, keeping the first snapshot.
        if(isFinished) return;
        customAxisInfo = tempAxisInfoList.ToArray();
        // With the list gone, any later AddAxis that reaches the list Add would dereference null,
        // so all axes must be added before this.
        tempAxisInfoList = null;
        isFinished = true;
    }

}
