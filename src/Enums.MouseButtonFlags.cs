using System;


[Flags]
internal enum MouseButtonFlags : int {
	None = 0,
	LeftButtonDown = 1,
	LeftButtonUp = 2,
	RightButtonDown = 4,
	RightButtonUp = 8,
	MiddleButtonDown = 16,
	MiddleButtonUp = 32,
	/// <summary>
	/// Button1 to Button3 alias the left, right and middle values, so a switch over this enum
	/// cannot list both names.
	/// </summary>
	Button1Down = 1,
	Button1Up = 2,
	Button2Down = 4,
	Button2Up = 8,
	Button3Down = 16,
	Button3Up = 32,
	Button4Down = 64,
	Button4Up = 128,
	Button5Down = 256,
	Button5Up = 512,
	MouseWheel = 1024
}
