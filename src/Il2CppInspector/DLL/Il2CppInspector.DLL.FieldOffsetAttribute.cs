// FieldOffset attribute

namespace Il2CppInspector.DLL {
using System;
/// <summary>
/// Limited to fields, since only fields have a file offset within their declaring object or struct.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class FieldOffsetAttribute : Attribute
{
    /// <summary>
    /// Hex encoded file offset
    /// </summary>
    public string  Offset { get; set; }
    
}
}
