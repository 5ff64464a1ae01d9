/*
 * Sorts axis elements into fixed slots for the generic desktop usages (one each for X, Y, Z,
 * rotations and velocities, plus two sliders) and queues every other axis in arrival order.
 * AddAxis calls must all come before Finish, which freezes the queue into an array and drops the
 * list. GetAxisValue for RawInputAxis.Other and axisCount read that array, so they need Finish to
 * have run first. Unset slots and out-of-range indexes read as 0.
 */
using System.Collections.Generic;

using Rewired.Platforms;

/// <summary>
/// Receives axis elements one at a time, then is told by Finish that no more will come.
/// </summary>
internal abstract class AxisSink {

    public abstract void AddAxis(AxisElement cfg);
    public abstract void Finish();
}

internal class AxisBuffer : AxisSink {

    // Constants

    private const int maxSliders = 2;

    // Private variables

    private bool initialized;
    /// <summary>
    /// Growable queue of unslotted axes; set to null once Finish has copied it into
    /// _rawInputAxisConfigs.
    /// </summary>
    private List<AxisElement> rawInputAxisConfigs;

    /// <summary>
    /// Counts every non-null element passed to AddAxis, slotted or not.
    /// </summary>
    private int cfgCount;

    // Generic desktop axes
    private AxisElement cfgX;
    private AxisElement cfgY;
    private AxisElement cfgZ;
    private AxisElement cfgRX;
    private AxisElement cfgRY;
    private AxisElement cfgRZ;
    private readonly AxisElement[] cfgSliders;
    private AxisElement cfgVX;
    private AxisElement cfgVY;
    private AxisElement cfgVZ;
    /// <summary>
    /// Next free index in cfgSliders, from 0 to maxSliders.
    /// </summary>
    private int sliderCount; // used for indexing
    private AxisElement[] _rawInputAxisConfigs;

    /// <summary>
    /// Counts only the unslotted axes reachable through RawInputAxis.Other, not the named slots.
    /// </summary>
    public int axisCount { get { return _rawInputAxisConfigs.Length; } }

    // Constructors

    public AxisBuffer() {
        cfgSliders = new AxisElement[maxSliders];
        rawInputAxisConfigs = new List<AxisElement>();
    }

    // Public methods

    public override void AddAxis(AxisElement cfg) {
        if (cfg == null) return;
        // Stays false for other usage pages, unknown usages and already filled slots, so all of
        // those go to the Other queue instead of being dropped.
        bool assigned = false;
        if (cfg.usagePage == 1) { // Generic desktop
            switch(cfg.usage) {
                case 0x30: // X
                    if (cfgX != null) break; // only allow once
                    cfgX = cfg;
                    assigned = true;
                    break;
                case 0x31: // Y
                    if (cfgY != null) break; // only allow once
                    cfgY = cfg;
                    assigned = true;
                    break;
                case 0x32: // Z
                    if (cfgZ != null) break; // only allow once
                    cfgZ = cfg;
                    assigned = true;
                    break;
                case 0x33: // Rotation X
                    if (cfgRX != null) break; // only allow once
                    cfgRX = cfg;
                    assigned = true;
                    break;
                case 0x34: // Rotation Y
                    if (cfgRY != null) break; // only allow once
                    cfgRY = cfg;
                    assigned = true;
                    break;
                case 0x35: // Rotation Z
                    if (cfgRZ != null) break; // only allow once
                    cfgRZ = cfg;
                    assigned = true;
                    break;
                case 0x36: // Slider
                    // Example: three sliders fill cfgSliders[0] and cfgSliders[1], and the third
                    // falls through to the Other queue.
                    if (sliderCount >= maxSliders) break; // can have up to 2 sliders
                    cfgSliders[sliderCount] = cfg;
                    sliderCount++;
                    assigned = true;
                    break;
                case 0x40: // Velocity X
                    if (cfgVX != null) break; // only allow once
                    cfgVX = cfg;
                    assigned = true;
                    break;
                case 0x41: // Velocity Y
                    if (cfgVY != null) break; // only allow once
                    cfgVY = cfg;
                    assigned = true;
                    break;
                case 0x42: // Velocity Z
                    if (cfgVZ != null) break; // only allow once
                    cfgVZ = cfg;
                    assigned = true;
                    break;
                default:
                    break;
            }
        }
        // A second X axis lands here, so with elements X, X, Slider, axisCount is 1 and cfgCount
        // is 3.
        if (!assigned) rawInputAxisConfigs.Add(cfg);
        cfgCount++;
    }

    public int GetAxisValue(RawInputAxis rawAxis, int index) {
        switch(rawAxis) {
            case RawInputAxis.X: return (cfgX == null) ? 0 : cfgX.value;
            case RawInputAxis.Y: return (cfgY == null) ? 0 : cfgY.value;
            case RawInputAxis.Z: return (cfgZ == null) ? 0 : cfgZ.value;
            case RawInputAxis.RotationX: return (cfgRX == null) ? 0 : cfgRX.value;
            case RawInputAxis.RotationY: return (cfgRY == null) ? 0 : cfgRY.value;
            case RawInputAxis.RotationZ: return (cfgRZ == null) ? 0 : cfgRZ.value;
            case RawInputAxis.Slider0: return (cfgSliders[0] == null) ? 0 : cfgSliders[0].value;
            case RawInputAxis.Slider1: return (cfgSliders[1] == null) ? 0 : cfgSliders[1].value;
            case RawInputAxis.VelocityX: return (cfgVX == null) ? 0 : cfgVX.value;
            case RawInputAxis.VelocityY: return (cfgVY == null) ? 0 : cfgVY.value;
            case RawInputAxis.VelocityZ: return (cfgVZ == null) ? 0 : cfgVZ.value;
            case RawInputAxis.Other:
                // handle indexed cases
                if (index >= 0 && _rawInputAxisConfigs.Length > index && _rawInputAxisConfigs[index] != null) {
                    return _rawInputAxisConfigs[index].value;
                }
                return 0;
            default:
                return 0;
        }
    }

    public override void Finish() {
        // Makes repeat calls do nothing, so the array built on the first call is kept.
        if (initialized) return;
        _rawInputAxisConfigs = rawInputAxisConfigs.ToArray();
        // AddAxis must not queue anything after this point, because the list it adds to is gone.
        rawInputAxisConfigs = null;
        initialized = true;
    }
}
