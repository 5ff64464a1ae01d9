// Token attribute

namespace Il2CppInspector.DLL {
using System;
/// <summary>
/// Allowed on every target so any declared member can carry its metadata token as a string.
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public class TokenAttribute : Attribute
{
    /// <summary>
    /// Metadata token
    /// </summary>
    public string  Token { get; set; }
    
}
}
