using System;


[Flags]
internal enum DownloadFlags : int
{
    Solo = 1,
    /// <summary>
    /// The sign bit of the int, so the value is negative.
    /// </summary>
    NoDownload = -2147483648,
    None = 0,
}
