using System;
using Rewired;

class MouseInputEvent : RawInputEvent {

    public MouseButtonFlags InputType;
    public int PositionX;
    public int PositionY;
    public int Wheel;

    public uint Flags;
    public uint ExtraInformation;

    public IntPtr Device;
    public MouseButtonFlags2 ButtonFlags;

    /// <summary>
    /// This overload reads the mouse fields straight from the native input block. It sets no
    /// Timestamp, so the previous value stays on the event.
    /// </summary>
    public unsafe void Capture(RawInputData* input) {
        InputType = (MouseButtonFlags)(*input).DOfBowWSeOgOfmPrFARZNyuJJTo.jaMWtizGZrNcQUlJGBALFmzQqBeR.nrAmZHjiUBaPVcNpzeorCGsXxgY.mvhLXpURSBrXPReZNGECgWecMvi;

        Flags = (*input).DOfBowWSeOgOfmPrFARZNyuJJTo.jaMWtizGZrNcQUlJGBALFmzQqBeR.PxuVQuDuurrOvdnPdPMGmnEfMhh;
        Device = (*input).NoVnPUQfjfGqbgaFetPohMLLLWnQ.gNGQoGKJwQRIcqorheHjhBTLfyz;
        ExtraInformation = (*input).DOfBowWSeOgOfmPrFARZNyuJJTo.jaMWtizGZrNcQUlJGBALFmzQqBeR.NibbQhPWSJGKXFIhOgPwjIEdBIQJ;
        ButtonFlags = (MouseButtonFlags2)(*input).DOfBowWSeOgOfmPrFARZNyuJJTo.jaMWtizGZrNcQUlJGBALFmzQqBeR.UKoTsybBSqDdOELpHJnqiVkyXIZ;

        PositionX = (*input).DOfBowWSeOgOfmPrFARZNyuJJTo.jaMWtizGZrNcQUlJGBALFmzQqBeR.nrAmZHjiUBaPVcNpzeorCGsXxgY.SegjLlrGewrkuLfwlChWWxDzTLr;
        PositionY = (*input).DOfBowWSeOgOfmPrFARZNyuJJTo.jaMWtizGZrNcQUlJGBALFmzQqBeR.pgHcWpbciJkngnFQGQCdcwXmqCE;
        Wheel = (*input).DOfBowWSeOgOfmPrFARZNyuJJTo.jaMWtizGZrNcQUlJGBALFmzQqBeR.SePiwZbDjjztRGrZAbedxPqTveb;

        AssignNextEventId();
    }

    public void Capture(ref RawMouseData data) {
        InputType = data.mvhLXpURSBrXPReZNGECgWecMvi;

        Flags = data.vrGVHfVxRyFgHuHqsgsafVOUqiHc;
        Device = data.gNGQoGKJwQRIcqorheHjhBTLfyz;
        ExtraInformation = data.NibbQhPWSJGKXFIhOgPwjIEdBIQJ;
        ButtonFlags = data.bIhSlAZdyUlWfJcXiooGaVPjfrx;

        PositionX = data.AeRgFVzGlVocGfnwAbxHpxYfSvr;
        PositionY = data.QBtEMfIiyrgSyWXtyAMffPKLmax;
        Wheel = data.yUhQBafXYDPLDLYLgCywqJNXpxI;

        // Only this overload stamps the event, using Rewired's real time.
        Timestamp = ReInput.realTime;
        AssignNextEventId();
    }
}
