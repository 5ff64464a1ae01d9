using System;

internal static class PathUtility
{
    /// <summary>
    /// Splits only on backslash. A trailing backslash returns the whole path unchanged.
    /// </summary>
    public static string GetFileName(string path)
    {
        if (path == null)
            return String.Empty;
        if (path == String.Empty)
            return String.Empty;
        Int32 index = path.LastIndexOf('\\');
        if (index < 0)
            return path;
        if (index >= path.Length - 1)
            return path;
        return path.Substring(index + 1);
    }

    /// <summary>
    /// Only 7 and 8 have their own values. Every other key type maps to one default value.
    /// </summary>
    public static DeviceChangeInfo MapKeyType(uint keyType)
    {
        switch (keyType)
        {
            case 7:
                return DeviceChangeInfo.QUHEvvdZuCjHnWmGaFfwBtthjCCI;
            case 8:
                return DeviceChangeInfo.bBIBggjoRmMyYhibHHxFwYygkMNA;
            default:
                return DeviceChangeInfo.UDwhPhfYofnhwofmAVtHkvWpNgAa;
        }
    }
}
