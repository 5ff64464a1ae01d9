/// <summary>
/// Associates an integer code with gamepad data.
/// </summary>
internal struct TaggedValue
{
    public int Code;
    public GamepadData Details;
}
