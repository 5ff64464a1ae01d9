/*
 * Collects axis descriptors in arrival order, then after Finish serves each by index as a raw
 * integer or as a value scaled to the range -1 to 1. Both readers use only the array Finish
 * creates, so they require Finish to have run.
 */
using System.Collections.Generic;
using UnityEngine;
using Rewired.Utils;
using Rewired.Platforms;
internal class RawAxisReader : AxisSourceBase {

    private bool isFinished;

    // Items to populate before Finish is called
    private List<__RawInputAxisInfo> tempAxisInfoList;

    // Items to use after Finish is called
    private __RawInputAxisInfo[] _axisInfo;

    public RawAxisReader() {
        tempAxisInfoList = new List<__RawInputAxisInfo>();
    }

    public override void AddAxis(__RawInputAxisInfo info) {
        tempAxisInfoList.Add(info);
    }

    public float GetNormalizedAxis(int index) {
        if(index < 0 || index >= _axisInfo.Length) return 0.0f;
        return ConvertAxisValue(_axisInfo[index].Value);
    }

    public int GetAxisRaw(int index) {
        if(index < 0 || index >= _axisInfo.Length) return 0;
        return (int)_axisInfo[index].RawValue;
    }

    public override void Finish() {
        if(isFinished) return;
        isFinished = true;
        _axisInfo = tempAxisInfoList.ToArray();
        tempAxisInfoList = null;
    }

    private float ConvertAxisValue(int input) {
        if(input == 0) return 0.0f;
        // Magnitude over 65535 with the sign restored, then clamped: 32767 gives about 0.5, -65535
        // gives -1, 70000 gives 1.
        return MathTools.Clamp(((MathTools.Abs(input) / 65535.0f) * MathTools.Sign(input)), -1.0f, 1.0f);
    }
}
