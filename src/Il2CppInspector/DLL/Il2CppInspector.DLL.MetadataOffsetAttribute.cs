// MetadataOffset attribute

namespace Il2CppInspector.DLL {
using System;
/// <summary>
/// Allowed on every target, including parameters, whose default values are located by this offset.
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public class MetadataOffsetAttribute : Attribute
{
    /// <summary>
    /// Hex encoded metadata offset
    /// </summary>
    public string  Offset { get; set; }
    
}
}
