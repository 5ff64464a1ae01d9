/*
 * Offers two standalone helpers: one returns the text after the last backslash of a path, the
 * other maps a major version number to one of three DeviceChangeEventArgs values.
 */
using System;

internal static class DeviceChangeArgsFactory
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
		int num = path.LastIndexOf('\\');
		if (num < 0)
		{
			return path;
		}
		// A trailing backslash, as in "dir\", leaves nothing after it, so the path comes back
		// whole.
		if (num >= path.Length - 1)
		{
			return path;
		}
		return path.Substring(num + 1);
	}

	public static DeviceChangeEventArgs GetPlatformVersion(uint majorVersion)
	{
		if (majorVersion == 7U)
		{
			return DeviceChangeEventArgs.Held;
		}
		if (majorVersion != 8U)
		{
			return DeviceChangeEventArgs.Released;
		}
		return DeviceChangeEventArgs.Pressed;
	}
}
