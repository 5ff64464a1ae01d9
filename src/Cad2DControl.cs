/// <summary>
/// Holds integer codes as public constants: one genre value plus codes for lateral, in-out, move
/// and Z-rotation axes, several buttons and a hat switch. Because they are const, callers compile
/// the values in directly.
/// </summary>
internal class Cad2DControl { public const int Genre = 587202560; public const int AxisLateral = 587235841; public const int AxisInOut = 587301379; public const int AxisMove = 587268610; public const int AxisRotateZ = 587350532; public const int ButtonSpecial2 = 587203588; public const int ButtonSelect = 587203585; public const int ButtonDevice = 587220222; public const int ButtonSpecial1 = 587203586; public const int ButtonMenu = 587203837; public const int ButtonDisplay = 587219973; public const int ButtonSpecial = 587203587; public const int ButtonPause = 587220220; public const int HatSwitch = 587220481; public Cad2DControl() { } }
