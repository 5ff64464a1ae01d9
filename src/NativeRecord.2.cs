/*
 * Sequential layout keeps the three ints and the pointer in declared order for marshaling.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct NativeRecord
{
    public int FirstValue;
    public int SecondValue;
    public int ThirdValue;
    public IntPtr FourthValue;
}
