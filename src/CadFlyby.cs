/// <summary>
/// Defines a genre code alongside axis codes for lateral, move and in-out motion and for rotation
/// about X, Y and Z, plus button codes and a hat-switch code. Each member is a const int, so the
/// class carries no per-instance data.
/// </summary>
internal class CadFlyby { public const int Genre = 620756992; public const int AxisRotateY = 620937733; public const int AxisInOut = 620855811; public const int AxisRotateX = 620970500; public const int AxisMove = 620823042; public const int AxisLateral = 620790273; public const int AxisRotateZ = 620904966; public const int ButtonPause = 620774652; public const int ButtonSpecial2 = 620758020; public const int ButtonMenu = 620758269; public const int ButtonSpecial1 = 620758018; public const int ButtonDisplay = 620774405; public const int ButtonSpecial = 620758019; public const int ButtonDevice = 620774654; public const int ButtonSelect = 620758017; public const int HatSwitch = 620774913; public CadFlyby() { } }
