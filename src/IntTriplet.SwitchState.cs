using System.Runtime.InteropServices;


internal enum SwitchState
{
	Off = 0,
	On = 1
}
