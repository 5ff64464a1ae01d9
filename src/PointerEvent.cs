using System;

internal class PointerEvent : InputEvent {
    public MouseButtons Source;
    public uint Sequence;
    public nint Handle;
    public uint ExtraInformation;
    public PointerPhase Phase;
    public int DeltaX;
    public int DeltaY;
    public int DeltaWheel;

    /// <summary>
    /// Managed copy takes the current Rewired real time as its timestamp and then assigns a fresh
    /// id.
    /// </summary>
    public void CopyFrom(ref PointerData data) {
        Source = data.OtPdMTHyxEcmkCQRGfVrlQlviYKY;
        Sequence = data.PjuUiXpbodbpyfzkUUjLriJAMuv;
        Handle = data.WiejNcksLDDKXxMaZCdIKBWFJnRC;
        ExtraInformation = data.tjFULRvXfAQHcQdnwrKLPVTjHSu;
        Phase = data.DDZINqnABVvaGEVBWgvtMjYbRdZ;
        DeltaX = data.kuvUmfBWCUlohsmoyeXuXVSzjpT;
        DeltaY = data.oZNDHPHeJwKVVKLxGuZEcBTBdoVv;
        DeltaWheel = data.SPHASyDzCGQaGIJFInLXMOeLnHc;
        Timestamp = Rewired.ReInput.realTime;
        AssignEventId();
    }

    /// <summary>
    /// Native copy assigns an id but leaves Timestamp at its previous value, so callers must set
    /// it.
    /// </summary>
    public unsafe void CopyFromNative(RawInputData* data) {
        Source = (MouseButtons)(*data).tjDXxCwbFBXJKrifdmSmpllLDBU.JQmsPYVdqwgnlJQVyoXwWJwYNRS.RUmjlfHrVOCjsDnXTSzWesXNTpyr.OtPdMTHyxEcmkCQRGfVrlQlviYKY;
        Sequence = (*data).tjDXxCwbFBXJKrifdmSmpllLDBU.JQmsPYVdqwgnlJQVyoXwWJwYNRS.fbYeVYdLReaBGipPDAZhBULrqjHf;
        Handle = (*data).bzUMacnAeAxYzoJKQSNqlENIQL.WiejNcksLDDKXxMaZCdIKBWFJnRC;
        ExtraInformation = (*data).tjDXxCwbFBXJKrifdmSmpllLDBU.JQmsPYVdqwgnlJQVyoXwWJwYNRS.tjFULRvXfAQHcQdnwrKLPVTjHSu;
        Phase = (PointerPhase)(*data).tjDXxCwbFBXJKrifdmSmpllLDBU.JQmsPYVdqwgnlJQVyoXwWJwYNRS.kOYxVEJjrpasrUKdrauNQcvycUtC;
        DeltaX = (*data).tjDXxCwbFBXJKrifdmSmpllLDBU.JQmsPYVdqwgnlJQVyoXwWJwYNRS.RUmjlfHrVOCjsDnXTSzWesXNTpyr.oSYIwDJuXtcuNGNmNbgjwVQzaZJ;
        DeltaY = (*data).tjDXxCwbFBXJKrifdmSmpllLDBU.JQmsPYVdqwgnlJQVyoXwWJwYNRS.VoxipRJVDSbjPuzDexTKEbpwNwo;
        DeltaWheel = (*data).tjDXxCwbFBXJKrifdmSmpllLDBU.JQmsPYVdqwgnlJQVyoXwWJwYNRS.cPpfvpRQAomFuRcBwdlGRpRHyAX;
        AssignEventId();
    }
}
