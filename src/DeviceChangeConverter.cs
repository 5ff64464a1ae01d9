using System;

internal static class DeviceChangeConverter
{
	public static string GetFileName(string path)
	{
		int num = default(int);
		if (path == null)
		{
			return string.Empty;
		}
		if (path == string.Empty)
		{
			return string.Empty;
		}
		num = path.LastIndexOf('\\');
		// With no backslash, or one at the end, the whole path is returned. For example, "a\b.txt"
		// gives "b.txt".
		if (num >= 0 && num < path.Length - 1)
		{
			return path.Substring(num + 1);
		}
		return path;
	}

	public static DeviceChangeKind ToWindowsVersion(uint version)
	{
		switch (version)
		{
		case 8u:
			return DeviceChangeKind.Windows8;
		case 7u:
			return DeviceChangeKind.Windows7;
		default:
			return DeviceChangeKind.Unknown;
		}
	}

	/// <summary>
	/// The form in which device paths are compared: the raw input prefix \??\ becomes the file
	/// prefix \\?\, and the path is lower case. Null gives an empty string.
	/// </summary>
	public static string NormalizePath(string path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return string.Empty;
		}
		if (path.StartsWith("\\??\\", StringComparison.Ordinal))
		{
			path = "\\\\?\\" + path.Substring(4);
		}
		return path.ToLowerInvariant();
	}
}
