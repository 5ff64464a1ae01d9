/*
 * Six 32-bit ints, kept in declaration order by sequential layout, 24 bytes.
 */
using System.Runtime.InteropServices;
[StructLayout(LayoutKind.Sequential)]
struct IntegerGroup
{
    public int FirstValue;

    public int SecondValue;

    public int ThirdValue;

    public int FourthValue;

    public int FifthValue;

    public int SixthValue;
}
