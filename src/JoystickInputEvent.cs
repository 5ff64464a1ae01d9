/*
 * Joystick input event filled either from a managed JoystickData record or from a raw input buffer
 * pointer; each Update copies the fields, stamps the current real time and takes a fresh id from
 * the shared event counter.
 */
using Rewired;

internal class JoystickInputEvent : InputEvent {
    public InputSource2 Source;
    public uint Sequence;
    public nint DeviceHandle;
    public uint ExtraInformation;
    public InputPhase Phase;
    public int Value;
    public int Axis;
    public int Index;

    public void Update(ref JoystickData e) {
        Source = e.source;
        Sequence = e.sequence;
        DeviceHandle = e.device;
        ExtraInformation = e.extraInformation;
        Phase = e.phase;
        Value = e.value;
        Axis = e.axis;
        Index = e.index;
        Timestamp = ReInput.realTime;
        AssignNextEventId();
    }

    /// <summary>
    /// Timestamp is set here, as in the JoystickData overload.
    /// </summary>
    public unsafe void Update(RawInputData* e) {
        // The raw path casts the element source and the joystick flags word to the managed enums,
        // so Phase is read from the flags.
        Source = (InputSource2)e->data.joystick.element.source;
        Sequence = e->data.joystick.sequence;
        DeviceHandle = e->header.device;
        ExtraInformation = e->data.joystick.extraInformation;
        Phase = (InputPhase)e->data.joystick.flags;
        Value = e->data.joystick.element.value;
        Axis = e->data.joystick.axis;
        Index = e->data.joystick.index;
        Timestamp = ReInput.realTime;
        AssignNextEventId();
    }
}
