/*
 * Gathers a device's axis elements before any reads happen, in one of two ways.
 * BufferedAxisCollector keeps every element in arrival order and returns values by index, scaled
 * to floats. PlatformAxisCollector puts usage-page-1 elements into fixed slots by usage code and
 * keeps the rest in an indexed overflow list. Both expect all Collect calls first, then Finish,
 * which turns the list into the array that every indexed read depends on.
 */
using Rewired;
using Rewired.Utils;
using System.Collections.Generic;
using UnityEngine;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Config;
using Rewired.Interfaces;
using Rewired.Internal;
using Rewired.Platforms;
using Rewired.Utils.Classes.Data;

/// <summary>
/// Collect takes elements one at a time and Finish ends collection; each subclass decides how
/// elements are stored and read back.
/// </summary>
internal abstract class AxisCollectorBase {
    public abstract void Collect(AxisElement element);
    public abstract void Finish();

    protected AxisCollectorBase() {

    }
}

internal class BufferedAxisCollector : AxisCollectorBase {
    System.Collections.Generic.List<AxisElement> _axisElements;
    AxisElement[] _axisElementsArray;
    bool _refreshed;

    public BufferedAxisCollector() {
        _axisElements = new System.Collections.Generic.List<AxisElement>();
    }

    public override void Collect(AxisElement element) {
        _axisElements.Add(element);
    }

    public float GetValue(int index) {
        // An out-of-range index gives 0 instead of throwing. The array exists only after Finish,
        // so calling this earlier fails on a null array.
        if(index < 0 || index >= _axisElementsArray.Length) return 0f;
        return ValueIntToFloat(_axisElementsArray[index].value);
    }

    public int GetRawValue(int index) {
        if(index < 0 || index >= _axisElementsArray.Length) return 0;
        return (int)_axisElementsArray[index].rawValue;
    }

    public override void Finish() {
        // A second Finish returns early, so the array is not rebuilt from the list that was just
        // set to null. Any Collect after Finish reaches that null list.
        if(_refreshed) return;
        _refreshed = true;
        _axisElementsArray = _axisElements.ToArray();
        _axisElements = null;
    }

    /// <summary>
    /// Divides the magnitude by 65535, puts the sign back and clamps. For example, 32768 gives
    /// about 0.5, -65535 gives -1, and 70000 gives about 1.07 before the clamp cuts it to 1.
    /// </summary>
    private float ValueIntToFloat(int value) {
        if(value == 0) return 0f;
        return MathTools.Clamp(MathTools.Abs(value) / 65535f * MathTools.Sign(value), -1f, 1f);
    }
}

internal class PlatformAxisCollector : AxisCollectorBase {
    /// <summary>
    /// Number of slots for usage 54; any further usage-54 elements go to the overflow list.
    /// </summary>
    const int _padCount = 2;

    bool _refreshed;
    List<AxisElement> _axisElements;
    /// <summary>
    /// Counts every non-null element passed to Collect, whether it went into a slot or into
    /// overflow.
    /// </summary>
    int _elementCount;
    AxisElement _axisLeftStickX;
    AxisElement _axisLeftStickY;
    AxisElement _axisRightStickX;
    AxisElement _axisRightStickY;
    AxisElement _axisLeftTrigger;
    AxisElement _axisRightTrigger;
    readonly AxisElement[] _axisDPad = new AxisElement[_padCount];
    AxisElement _axisDPadX;
    AxisElement _axisDPadY;
    AxisElement _axisA;
    int _axisDPadCount;
    AxisElement[] _axisElementsArray;

    /// <summary>
    /// Number of elements that got no named slot, including repeats of an already filled usage. It
    /// can be read only after Finish.
    /// </summary>
    public int otherAxisCount { get { return _axisElementsArray.Length; } }

    public PlatformAxisCollector() {
        _axisElements = new List<AxisElement>();
    }

    public override void Collect(AxisElement element) {
        if(element == null) return;
        // Each usage keeps the first element seen. A later element with the same usage, or any
        // element outside usage page 1 or the listed usages, leaves added false and goes to the
        // overflow list in arrival order.
        bool added = false;
        if(element.usagePage == 1) {
            switch(element.usage) {
                case 48:
                    if(_axisLeftStickX == null) {
                        _axisLeftStickX = element;
                        added = true;
                    }
                    break;
                case 49:
                    if(_axisLeftStickY == null) {
                        _axisLeftStickY = element;
                        added = true;
                    }
                    break;
                case 50:
                    if(_axisRightStickX == null) {
                        _axisRightStickX = element;
                        added = true;
                    }
                    break;
                case 51:
                    if(_axisRightStickY == null) {
                        _axisRightStickY = element;
                        added = true;
                    }
                    break;
                case 52:
                    if(_axisLeftTrigger == null) {
                        _axisLeftTrigger = element;
                        added = true;
                    }
                    break;
                case 53:
                    if(_axisRightTrigger == null) {
                        _axisRightTrigger = element;
                        added = true;
                    }
                    break;
                case 54: // DPad
                    if(_axisDPadCount < _padCount) {
                        _axisDPad[_axisDPadCount] = element;
                        _axisDPadCount++;
                        added = true;
                    }
                    break;
                case 64:
                    if(_axisDPadX == null) {
                        _axisDPadX = element;
                        added = true;
                    }
                    break;
                case 65:
                    if(_axisDPadY == null) {
                        _axisDPadY = element;
                        added = true;
                    }
                    break;
                case 66:
                    if(_axisA == null) {
                        _axisA = element;
                        added = true;
                    }
                    break;
            }
        }
        if(!added) _axisElements.Add(element);
        _elementCount++;
    }

    public override void Finish() {
        // Repeat calls do nothing. After Finish the list is null, so Collect throws for any
        // element bound for overflow, while one that fills an empty slot still lands there.
        if(_refreshed) return;
        _axisElementsArray = _axisElements.ToArray();
        _axisElements = null;
        _refreshed = true;
    }

    /// <summary>
    /// Returns the stored int value, not a scaled float, and an empty slot reads as 0. The index is
    /// used only for XJoystickAxis, where it selects from the overflow array in Collect order; for
    /// example, the third unslotted element is index 2.
    /// </summary>
    public int GetValue(Rewired.Platforms.RawInputAxis rawAxis, int index) {
        switch(rawAxis) {
            case RawInputAxis.XJoystickLeftStickX:
                return _axisLeftStickX == null ? 0 : _axisLeftStickX.value;
            case RawInputAxis.XJoystickLeftStickY:
                return _axisLeftStickY == null ? 0 : _axisLeftStickY.value;
            case RawInputAxis.XJoystickRightStickX:
                return _axisRightStickX == null ? 0 : _axisRightStickX.value;
            case RawInputAxis.XJoystickRightStickY:
                return _axisRightStickY == null ? 0 : _axisRightStickY.value;
            case RawInputAxis.XJoystickLeftTrigger:
                return _axisLeftTrigger == null ? 0 : _axisLeftTrigger.value;
            case RawInputAxis.XJoystickRightTrigger:
                return _axisRightTrigger == null ? 0 : _axisRightTrigger.value;
            case RawInputAxis.XJoystickDPad:
                return _axisDPad[0] == null ? 0 : _axisDPad[0].value;
            case RawInputAxis.XJoystickDPad2:
                return _axisDPad[1] == null ? 0 : _axisDPad[1].value;
            case RawInputAxis.XJoystickDPadX:
                return _axisDPadX == null ? 0 : _axisDPadX.value;
            case RawInputAxis.XJoystickDPadY:
                return _axisDPadY == null ? 0 : _axisDPadY.value;
            case RawInputAxis.XJoystickA:
                return _axisA == null ? 0 : _axisA.value;
            case RawInputAxis.XJoystickAxis:
                if(index < 0 || _axisElementsArray.Length <= index || _axisElementsArray[index] == null) return 0;
                return _axisElementsArray[index].value;
            default:
                return 0;
        }
    }
}
