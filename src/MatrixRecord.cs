/*
 * Mutable struct with three Int32 fields, copied by value on each assignment.
 */
using System;

internal struct MatrixRecord {
    public Int32 FirstValue;
    public Int32 SecondValue;
    public Int32 ThirdValue;
}
