/*
 * Collects axis items while a device is being described, then reads them by position. AddAxis
 * fills a pending list until Finish runs once, turns it into an array and drops the list, so every
 * add must come before Finish and every read after it. An index out of range reads as zero.
 */
using System;
using System.Collections.Generic;
using Rewired.Utils;

internal class AxisCollector : HidAxisBuilder {

    private List<HidItem> pendingItems;
    private HidItem[] items;
    private Boolean finished;

    public AxisCollector() {
        this.pendingItems = new List<HidItem>();
    }

    public override void AddAxis(HidItem item) {
        this.pendingItems.Add(item);
    }

    public float GetValue(Int32 index) {
        return (index < 0 || index >= this.items.Length) ? 0f : this.Normalize(this.items[index].ScaledValue);
    }

    public Int32 GetRawValue(Int32 index) {
        return (index < 0 || index >= this.items.Length) ? 0 : (Int32)this.items[index].RawValue;
    }

    public override void Finish() {
        if ( this.finished ) return;
        this.finished = true;
        this.items = this.pendingItems.ToArray();
        this.pendingItems = null;
    }

    private float Normalize(Int32 value) {
        if (value == 0) return 0f;
        // The magnitude is divided by 65535 and the sign is put back, so -32768 gives about -0.5.
        return MathTools.Clamp((((1f * MathTools.Abs(value)) / UInt16.MaxValue) * MathTools.Sign(value)), -1f, 1f);
    }
}
