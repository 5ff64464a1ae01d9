/*
 * Helpers that take the last backslash-separated part of a path and map a numeric device type to a
 * DeviceChangedArgs value.
 */
using System;

internal static class DeviceNameFormatter
{
	public static string GetFileName(string path)
	{
		if (path == null)
		{
			return string.Empty;
		}
		if (path == string.Empty)
		{
			return path;
		}
		// The text after the last backslash is returned only when at least one character follows
		// it: "a\\b.txt" gives "b.txt", while "dir\\" and "file" are returned as they are.
		int separatorIndex = path.LastIndexOf('\\');
		if (separatorIndex >= 0 && separatorIndex < path.Length - 1)
		{
			return path.Substring(separatorIndex + 1);
		}
		return path;
	}

	public static DeviceChangedArgs ToInputKind(uint deviceType)
	{
		uint kind = deviceType;
		// Only 8 and 7 have their own results; any other value falls through to the last member.
		if (8u == kind)
		{
			return DeviceChangedArgs.zUruiesPrkXTJLvQkexodZNhbzE;
		}
		if (7u == kind)
		{
			return DeviceChangedArgs.QNwtahhseGiPylyGJkvNAKXurFH;
		}
		return DeviceChangedArgs.QTNXKtYeidYslKqovsyySGhkRvN;
	}
}
