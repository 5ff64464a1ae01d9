/// <summary>
/// Lists compile-time integer codes: a genre value, six axis codes covering lateral, move and
/// in-out motion and rotation about X, Y and Z, several button codes and a hat-switch code. Its
/// constructor does nothing, and every member is constant.
/// </summary>
internal class CadModel { public const int Genre = 637534208; public const int AxisInOut = 637633027; public const int AxisMove = 637600258; public const int AxisRotateZ = 637682182; public const int AxisRotateY = 637714949; public const int AxisRotateX = 637747716; public const int AxisLateral = 637567489; public const int ButtonPause = 637551868; public const int ButtonSpecial2 = 637535236; public const int ButtonDisplay = 637551621; public const int ButtonSpecial = 637535235; public const int ButtonSpecial1 = 637535234; public const int ButtonSelect = 637535233; public const int ButtonDevice = 637551870; public const int ButtonMenu = 637535485; public const int HatSwitch = 637552129; public CadModel() { } }
