/*
 * Collects HID axis elements during setup, then freezes them into arrays that are read by index or
 * by named axis slot. Callers add elements through AddAxis and then call Finish once, which turns
 * the pending list into a fixed array; the read methods index that array, so reads belong after
 * Finish. RawAxisCollector keeps elements in the order they were added and scales their values to
 * floats. RawInputAxisMap sorts usage-page-1 elements into named slots by usage code and sends the
 * rest to a generic list read by position.
 */
using System.Collections.Generic;

using Rewired.Platforms;
using Rewired.Utils;

#pragma warning disable 1591
/// <summary>
/// Shared two-phase contract: AddAxis while collecting, then Finish to seal the collection.
/// </summary>
internal abstract class AxisCollectorBase
{
    public abstract void AddAxis(HidAxisElement element);
    public abstract void Finish();
}

/// <summary>
/// Keeps every added element in add order, so an element's index is the order in which it was
/// added.
/// </summary>
internal class RawAxisCollector : AxisCollectorBase
{
    /// <summary>
    /// Growable buffer used only until Finish; it is set to null afterwards, so AddAxis must not
    /// follow Finish.
    /// </summary>
    List<HidAxisElement> pendingAxes;
    /// <summary>
    /// Array built by Finish; reads index this and do not see pendingAxes.
    /// </summary>
    HidAxisElement[] axes;
    bool finished;

    public RawAxisCollector() {
        this.pendingAxes = new List<HidAxisElement>();
    }
    
    public override void AddAxis(HidAxisElement element) {
        this.pendingAxes.Add(element);
    }
    
    /// <summary>
    /// An out-of-range index gives 0 rather than throwing, but the array must already exist, so
    /// Finish must have run.
    /// </summary>
    public float GetNormalizedValue(int index) {
        return (index >= 0 && index < this.axes.Length) ? this.NormalizeValue(this.axes[index].Value) 
            : 0f;
    }

    /// <summary>
    /// Returns the element's RawValue cast to int, or 0 for an out-of-range index.
    /// </summary>
    public int GetAxisKind(int index) {
        return (index >= 0 && index < this.axes.Length) ? (int) this.axes[index].RawValue : 0;
    }

    /// <summary>
    /// The finished flag makes repeat calls no-ops, so the array is built once and later calls
    /// cannot replace it.
    /// </summary>
    public override void Finish() {
        if (!this.finished) {
            this.finished = true;
            this.axes = this.pendingAxes.ToArray();
            this.pendingAxes = null;
        }
    }

    /// <summary>
    /// Maps an integer reading onto -1..1 with 65535 as full scale; zero returns early.
    /// </summary>
    private float NormalizeValue(int value) {
        if (value == 0) {
            return 0f;
        }

        // Example: 32768 gives 32768 / 65535 ≈ 0.5; -65535 gives -1; 70000 works out above 1 and
        // is clamped to 1.
        return MathTools.Clamp(MathTools.Abs(value) / 65535f * MathTools.Sign(value), -1f, 1f);
    }
}

/// <summary>
/// Sorts usage-page-1 elements into named slots by usage code and keeps everything else, including
/// duplicates, in otherAxes in add order.
/// </summary>
internal class RawInputAxisMap : AxisCollectorBase
{
    /// <summary>
    /// Slider capacity; the usage-54 check below compares against the literal 2, so both must
    /// change together.
    /// </summary>
    private const int MaxSliders = 2;
    private bool finished;
    private List<HidAxisElement> pendingAxes;
    private int addedCount;
    private HidAxisElement xAxis;
    private HidAxisElement yAxis;
    private HidAxisElement zAxis;
    private HidAxisElement rotationXAxis;
    private HidAxisElement rotationYAxis;
    private HidAxisElement rotationZAxis;
    /// <summary>
    /// Fixed-size slider slots filled in add order; sliderCount is the next free index.
    /// </summary>
    private readonly HidAxisElement[] sliders;
    private HidAxisElement velocityXAxis;
    private HidAxisElement velocityYAxis;
    private HidAxisElement velocityZAxis;
    private int sliderCount;
    /// <summary>
    /// Generic axes frozen by Finish; null until then, so AxisCount and generic reads need Finish
    /// first.
    /// </summary>
    private HidAxisElement[] otherAxes;
    public int AxisCount { get { return otherAxes.Length; } }

    public RawInputAxisMap() {
        this.sliders = new HidAxisElement[MaxSliders];
        this.pendingAxes = new List<HidAxisElement>();
    }

    /// <summary>
    /// A null element is ignored. Each named slot takes only the first element with its usage code.
    /// </summary>
    public override void AddAxis(HidAxisElement element) {
        if (element == null) {
            return;
        }

        this.addedCount++;
        bool assigned;
        // Only usage page 1 is mapped; an element on any other page goes straight to the generic
        // list.
        switch (element.UsagePage) {
            case 1: {
                switch (element.Usage) {
                    // Usages 48 to 53 fill X, Y, Z and the three rotation slots; a second element
                    // with the same usage is not assigned and falls through to the generic list.
                    case 48: {
                        if (this.xAxis == null) {
                            this.xAxis = element;
                            assigned = true;
                        }
                        else {
                            assigned = false;
                        }
                        break;
                    }
                    case 49: {
                        if (this.yAxis == null) {
                            this.yAxis = element;
                            assigned = true;
                        }
                        else {
                            assigned = false;
                        }
                        break;
                    }
                    case 50: {
                        if (this.zAxis == null) {
                            this.zAxis = element;
                            assigned = true;
                        }
                        else {
                            assigned = false;
                        }
                        break;
                    }
                    case 51: {
                        if (this.rotationXAxis == null) {
                            this.rotationXAxis = element;
                            assigned = true;
                        }
                        else {
                            assigned = false;
                        }
                        break;
                    }
                    case 52: {
                        if (this.rotationYAxis == null) {
                            this.rotationYAxis = element;
                            assigned = true;
                        }
                        else {
                            assigned = false;
                        }
                        break;
                    }
                    case 53: {
                        if (this.rotationZAxis == null) {
                            this.rotationZAxis = element;
                            assigned = true;
                        }
                        else {
                            assigned = false;
                        }
                        break;
                    }
                    case 54: {
                        // A third or later usage-54 element finds both slots taken and goes to the
                        // generic list.
                        if (this.sliderCount < 2) {
                            this.sliders[this.sliderCount] = element;
                            this.sliderCount++;
                            assigned = true;
                        }
                        else {
                            assigned = false;
                        }
                        break;
                    }
                    // Usages 55 to 63 never get a named slot, so they always end up in the generic
                    // list.
                    case 57: {
                        assigned = false;
                        break;
                    }
                    case 56: {
                        assigned = false;
                        break;
                    }
                    case 55: {
                        assigned = false;
                        break;
                    }
                    case 58: {
                        assigned = false;
                        break;
                    }
                    case 59: {
                        assigned = false;
                        break;
                    }
                    case 60: {
                        assigned = false;
                        break;
                    }
                    case 61: {
                        assigned = false;
                        break;
                    }
                    case 62: {
                        assigned = false;
                        break;
                    }
                    case 63: {
                        assigned = false;
                        break;
                    }
                    // Usages 64 to 66 fill the three velocity slots on the same first-come rule.
                    case 64: {
                        if (this.velocityXAxis == null) {
                            this.velocityXAxis = element;
                            assigned = true;
                        }
                        else {
                            assigned = false;
                        }
                        break;
                    }
                    case 65: {
                        if (this.velocityYAxis == null) {
                            this.velocityYAxis = element;
                            assigned = true;
                        }
                        else {
                            assigned = false;
                        }
                        break;
                    }
                    case 66: {
                        if (this.velocityZAxis == null) {
                            this.velocityZAxis = element;
                            assigned = true;
                        }
                        else {
                            assigned = false;
                        }
                        break;
                    }
                    default: {
                        assigned = false;
                        break;
                    }
                }
                break;
            }
            default: {
                assigned = false;
                break;
            }
        }

        // Any element not placed in a named slot is kept for the generic list, so no non-null
        // element is dropped.
        if (!assigned) {
            this.pendingAxes.Add(element);
        }
    }

    /// <summary>
    /// Returns the raw integer value with no scaling; an empty slot gives 0, so a missing axis
    /// reads the same as a centred one.
    /// </summary>
    public int ReadAxisValue(RawInputAxis axis, int index) {
        switch (axis) {
            case RawInputAxis.X: {
                return (this.xAxis != null) ? this.xAxis.Value : 0;
            }
            case RawInputAxis.Y: {
                return (this.yAxis != null) ? this.yAxis.Value : 0;
            }
            case RawInputAxis.Z: {
                return (this.zAxis != null) ? this.zAxis.Value : 0;
            }
            case RawInputAxis.RotationX: {
                return (this.rotationXAxis != null) ? this.rotationXAxis.Value : 0;
            }
            case RawInputAxis.RotationY: {
                return (this.rotationYAxis != null) ? this.rotationYAxis.Value : 0;
            }
            case RawInputAxis.RotationZ: {
                return (this.rotationZAxis != null) ? this.rotationZAxis.Value : 0;
            }
            case RawInputAxis.Slider0: {
                return (this.sliders[0] != null) ? this.sliders[0].Value : 0;
            }
            case RawInputAxis.Slider1: {
                return (this.sliders[1] != null) ? this.sliders[1].Value : 0;
            }
            case RawInputAxis.VelocityX: {
                return (this.velocityXAxis != null) ? this.velocityXAxis.Value : 0;
            }
            case RawInputAxis.VelocityY: {
                return (this.velocityYAxis != null) ? this.velocityYAxis.Value : 0;
            }
            case RawInputAxis.VelocityZ: {
                return (this.velocityZAxis != null) ? this.velocityZAxis.Value : 0;
            }
            // index counts only the elements that went to the generic list, in add order. Example:
            // X, X, Rx added gives one generic axis at index 0, the second X.
            case RawInputAxis.Generic: {
                return (index >= 0 && index < this.otherAxes.Length && this.otherAxes[index] != null) ? this.otherAxes[index].Value 
                    : 0;
            }
        }

        // Reached for any enum value with no case above, and returns 0.
        return 0;
    }

    /// <summary>
    /// Same one-shot freeze as RawAxisCollector.Finish: later calls leave otherAxes as built the
    /// first time.
    /// </summary>
    public override void Finish() {
        if (!this.finished) {
            this.finished = true;
            this.otherAxes = this.pendingAxes.ToArray();
            this.pendingAxes = null;
        }
    }
}
#pragma warning restore 1591
