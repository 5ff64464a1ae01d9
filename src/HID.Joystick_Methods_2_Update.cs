/*
 * Drives per-frame reading: Update selects the button loop and, for the Hid source, polls the
 * adapter. UpdateValue parses one buffer of input reports into button and value state.
 * UpdateFinished clears the current loop's per-frame button flags once the frame is done.
 */
using System;
using System.Runtime.InteropServices;
using Rewired;

internal partial class HidJoystick {

    /// <summary>
    /// Parses each of the reportCount input reports in turn: button usages first, then value usages,
    /// both filtered by the report ID in the report's first byte.
    /// </summary>
    public void UpdateValue(IntPtr reportBuffer, int reportBufferLength, int reportCount, int reportLength, float time)
    {
        if(this.disposed) return;

        if(reportBufferLength <= 0) return;

        bool closeDeviceAfterRead = false;
        IntPtr preparsedData = IntPtr.Zero;

        try {
            try {
                // Only non-Hid sources reopen a closed device here; a device opened this way is
                // closed again in the finally block.
                bool isUnmanagedSource = this.sourceType != InputSourceType.Hid;

                if(!HidDeviceStatus.IsOpen) {
                    if(isUnmanagedSource) {
                        HidDeviceStatus.OpenDevice();
                    }
                    if(!HidDeviceStatus.IsOpen) return;
                    closeDeviceAfterRead = true;
                }

                // If preparsed data cannot be fetched nothing is parsed; once fetched it is freed
                // in the finally block after all reports are handled.
                if(!HidNative.GetPreparsedData(HidDeviceStatus.Handle, ref preparsedData)) return;

                // At least one report is parsed even when reportCount is zero; with reportCount 3
                // and reportLength 64 the reports start at offsets 0, 64 and 128.
                for(int r = 0; r < Math.Max(1, reportCount); r++) {
                    IntPtr reportData = new IntPtr(reportBuffer.ToInt64() + (long)r * reportLength);
                    byte reportId;
                    if(reportLength > 0) {
                        reportId = Marshal.ReadByte(reportData, 0);
                    }
                    else {
                        reportId = 0;
                    }

                    // GetData must run before ProcessValues, which looks single values up in the
                    // data list it fills.
                    GetData(reportData, reportLength, preparsedData, this.dataList, this.dataBuffer);
                    this.ProcessButtons(reportData, reportLength, preparsedData, reportId, time);
                    this.ProcessValues(this.dataList, reportData, reportLength, preparsedData, reportId, time);
                }
            }
            catch { }
        }
        finally {
            try { if(preparsedData != IntPtr.Zero) HidNative.FreePreparsedData(preparsedData); } catch { }
            try { if(closeDeviceAfterRead) HidDeviceStatus.CloseDevice(); } catch { }
        }
    }

    public override void Update(UpdateLoopType loopType)
    {
        base.Update(loopType);

        this.buttonLoopSet.SetUpdateLoop(loopType);

        if(sourceType == InputSourceType.Hid && this.sourceAdapter != null) {
            this.sourceAdapter.Poll();
        }
    }

    public override void UpdateFinished()
    {
        this.buttonLoopSet.Current.ClearWasTrueThisFrame();
    }
}
