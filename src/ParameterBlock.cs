/// <summary>
/// A flags integer followed by five integer parameters, all zero by default.
/// </summary>
internal struct ParameterBlock
{
    public int Flags;

    public int Param1;

    public int Param2;

    public int Param3;

    public int Param4;

    public int Param5;
}
