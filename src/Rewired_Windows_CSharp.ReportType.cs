using System;
using System.Runtime.InteropServices;

[Flags]
enum ReportType : int {
    Flag1 = 1,
    Flag16 = 16,
    Flag32 = 32,
    /// <summary>
    /// Flag48 is Flag16 | Flag32. HasFlag(Flag48) is true only when both bits are set.
    /// </summary>
    Flag48 = 48,
    Flag256 = 256,
    Flag512 = 512,
    /// <summary>
    /// Flag512Alias shares 512 with Flag512, so ToString and Enum.GetName may return either name
    /// for that value.
    /// </summary>
    Flag512Alias = 512,
    Flag1024 = 1024,
    Flag4096 = 4096,
    Flag8192 = 8192,
    None = 0,
}
