/// <summary>
/// Groups public integer constants: a genre value and codes for lateral, move and in-out axes,
/// rotation about X, Y and Z, several buttons and a hat switch. The empty constructor leaves
/// instances with no state, so callers read the codes through the type name.
/// </summary>
internal class Cad3DControl { public const int Genre = 603979776; public const int AxisRotateX = 604193284; public const int AxisRotateZ = 604127750; public const int AxisInOut = 604078595; public const int AxisRotateY = 604160517; public const int AxisLateral = 604013057; public const int AxisMove = 604045826; public const int ButtonSpecial1 = 603980802; public const int ButtonPause = 603997436; public const int ButtonSelect = 603980801; public const int ButtonDisplay = 603997189; public const int ButtonSpecial = 603980803; public const int ButtonDevice = 603997438; public const int ButtonSpecial2 = 603980804; public const int ButtonMenu = 603981053; public const int HatSwitch = 603997697; public Cad3DControl() { } }
