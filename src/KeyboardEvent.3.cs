using System;

internal class KeyboardEvent : InputEvent {
    public nint Handle;
    public int ExtraInformation;
    public KeyCode2 Key;
    public int MakeCode;
    public ScanFlags ScanCodeFlags;
    public KeyPhase State;

    /// <summary>
    /// Managed copy stamps Rewired real time and a fresh id, overwriting every field of a reused
    /// event.
    /// </summary>
    public void CopyFrom(ref KeyboardData data) {
        Handle = data.WiejNcksLDDKXxMaZCdIKBWFJnRC;
        ExtraInformation = data.tjFULRvXfAQHcQdnwrKLPVTjHSu;
        Key = data.DekGgkfoNVaDWwQxCvRCuSsEHcIK;
        MakeCode = data.IoqvRNPmxYrTtboVjxBZiNFipUd;
        ScanCodeFlags = data.FxtcxmgzpeQEEUAhORvlENbPiYgE;
        State = data.NEcIeKpiRkssRwpNJXkglPtpWQV;
        Timestamp = Rewired.ReInput.realTime;
        AssignEventId();
    }

    /// <summary>
    /// Leaves Timestamp untouched, unlike CopyFrom; the pointer must reference a keyboard record.
    /// </summary>
    public unsafe void CopyFromNative(RawInputData* data) {
        Handle = (*data).bzUMacnAeAxYzoJKQSNqlENIQL.WiejNcksLDDKXxMaZCdIKBWFJnRC;
        ExtraInformation = (*data).tjDXxCwbFBXJKrifdmSmpllLDBU.eajAdehiNMBBlCWoXhYszBZLVVG.tjFULRvXfAQHcQdnwrKLPVTjHSu;
        Key = (KeyCode2)(*data).tjDXxCwbFBXJKrifdmSmpllLDBU.eajAdehiNMBBlCWoXhYszBZLVVG.BmwdPSIMiSIQMneInIAKMOpXkKY;
        MakeCode = (*data).tjDXxCwbFBXJKrifdmSmpllLDBU.eajAdehiNMBBlCWoXhYszBZLVVG.IoqvRNPmxYrTtboVjxBZiNFipUd;
        ScanCodeFlags = (*data).tjDXxCwbFBXJKrifdmSmpllLDBU.eajAdehiNMBBlCWoXhYszBZLVVG.kOYxVEJjrpasrUKdrauNQcvycUtC;
        State = (*data).tjDXxCwbFBXJKrifdmSmpllLDBU.eajAdehiNMBBlCWoXhYszBZLVVG.rNzWsbRtOOtSPAiJhygTSnQJSHy;
        AssignEventId();
    }

    public override string ToString() {
        string text = "";
        text = text + "device: " + Handle + "\n";
        text = text + "extraInformation: " + ExtraInformation + "\n";
        text = text + "key: " + Key + "\n";
        string text2 = text;
        // Base id and timestamp lines come last.
        return text2 + "makeCode: " + MakeCode + "\n" + "scanCodeFlags: " + ScanCodeFlags + "\n" + "state: " + State + "\n" + base.ToString();
    }
}
