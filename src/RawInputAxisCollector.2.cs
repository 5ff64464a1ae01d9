/*
 * Sorts a device's axes into fixed slots by HID usage and keeps the rest in an ordered list.
 * AddAxis puts a generic-desktop (page 1) item into its matching empty slot, with room for two
 * sliders. An item on another page, with an unlisted usage, or whose slot is already taken goes to
 * the generic list. Finish runs once and turns that list into an array, so AxisCount and
 * RawInputAxis.Other reads need Finish first. GetValue returns a slot's scaled value, or zero when
 * the slot is empty.
 */
using System;
using System.Collections.Generic;
using Rewired.Platforms;

internal class RawInputAxisCollector : HidAxisBuilder {

    private Boolean finished;

    // Axes that fit no fixed slot
    private List<HidItem> genericAxisList;
    /// <summary>
    /// Counts every non-null item given to AddAxis, whether it was assigned or not. AxisCount
    /// counts only the generic ones.
    /// </summary>
    private Int32 axisCount;

    // Fixed axis slots
    private HidItem x, y, z,
                    rotationX, rotationY, rotationZ;
    /// <summary>
    /// Filled in order, with sliderCount as the next free index.
    /// </summary>
    private readonly HidItem[] sliders;
    private HidItem velocityX, velocityY, velocityZ;

    private Int32 sliderCount;
    private HidItem[] genericAxes;

    /// <summary>
    /// Counts only the axes left over from the fixed slots, and needs Finish to have run, since
    /// genericAxes is assigned only there.
    /// </summary>
    public Int32 AxisCount {
        get {
            return this.genericAxes.Length;
        }
    }

    public RawInputAxisCollector() {
        this.sliders = new HidItem[2];
        this.genericAxisList = new List<HidItem>();
    }

    public override void AddAxis(HidItem item) {
        // A null item is dropped and is not counted.
        if (item == null) return;
        Boolean assigned = false;
        if (item.UsagePage == 1) { // generic desktop
            switch (item.Usage) {
                case 48: // X
                    // The first X keeps the slot, and any later X falls through to the generic
                    // list.
                    if (this.x == null) {
                        this.x = item; assigned = true;
                    }
                    break;
                case 49: // Y
                    if (this.y == null) {
                        this.y = item; assigned = true;
                    }
                    break;
                case 50: // Z
                    if (this.z == null) {
                        this.z = item; assigned = true;
                    }
                    break;
                case 51: // Rx
                    if (this.rotationX == null) {
                        this.rotationX = item; assigned = true;
                    }
                    break;
                case 52: // Ry
                    if (this.rotationY == null) {
                        this.rotationY = item; assigned = true;
                    }
                    break;
                case 53: // Rz
                    if (this.rotationZ == null) {
                        this.rotationZ = item; assigned = true;
                    }
                    break;
                case 54: // slider
                    // A third slider or more goes to the generic list.
                    if (this.sliderCount < 2) {
                        this.sliders[this.sliderCount] = item;
                        this.sliderCount++;
                        assigned = true;
                    }
                    break;
                case 64: // Vx
                    if (this.velocityX == null) {
                        this.velocityX = item; assigned = true;
                    }
                    break;
                case 65: // Vy
                    if (this.velocityY == null) {
                        this.velocityY = item; assigned = true;
                    }
                    break;
                case 66: // Vz
                    if (this.velocityZ == null) {
                        this.velocityZ = item; assigned = true;
                    }
                    break;
                default:
                    break;
            }
        }
        // Unassigned items keep their arrival order, which becomes their index for
        // RawInputAxis.Other. For example, an unknown usage followed by a second X gives the X
        // index 1.
        if (!assigned) {
            this.genericAxisList.Add(item);
        }
        this.axisCount++;
    }

    /// <summary>
    /// index is read only for RawInputAxis.Other, and empty slots, unlisted axes and out-of-range
    /// indices all return 0.
    /// </summary>
    public Int32 GetValue(RawInputAxis axis, Int32 index) {
        switch (axis) {
            case RawInputAxis.X:
                return this.x != null ? this.x.ScaledValue : 0;
            case RawInputAxis.Y:
                return this.y != null ? this.y.ScaledValue : 0;
            case RawInputAxis.Z:
                return this.z != null ? this.z.ScaledValue : 0;
            case RawInputAxis.RotationX:
                return this.rotationX != null ? this.rotationX.ScaledValue : 0;
            case RawInputAxis.RotationY:
                return this.rotationY != null ? this.rotationY.ScaledValue : 0;
            case RawInputAxis.RotationZ:
                return this.rotationZ != null ? this.rotationZ.ScaledValue : 0;
            case RawInputAxis.Slider0:
                return this.sliders[0] != null ? this.sliders[0].ScaledValue : 0;
            case RawInputAxis.Slider1:
                return this.sliders[1] != null ? this.sliders[1].ScaledValue : 0;
            case RawInputAxis.VelocityX:
                return this.velocityX != null ? this.velocityX.ScaledValue : 0;
            case RawInputAxis.VelocityY:
                return this.velocityY != null ? this.velocityY.ScaledValue : 0;
            case RawInputAxis.VelocityZ:
                return this.velocityZ != null ? this.velocityZ.ScaledValue : 0;
            case RawInputAxis.Other: // other axes - don't know what they are but caller may request
                if (index >= 0 && index < this.genericAxes.Length) {
                    if ( this.genericAxes[index] == null ) {
                        return 0;
                    }
                    return this.genericAxes[index].ScaledValue;
                }
                return 0;
            default:
                return 0;
        }
    }

    public override void Finish() {
        if ( this.finished ) return;
        // AddAxis must not run after this point, because it adds to the list that is set to null
        // here.
        this.genericAxes = this.genericAxisList.ToArray();
        this.genericAxisList  = null;
        this.finished = true;
    }
}
