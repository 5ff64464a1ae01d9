/// <summary>
/// Names the left and right pad, numbered zero and one in declaration order.
/// </summary>
internal enum ControllerPadSide
{
	k_ESteamControllerPad_Left,
	k_ESteamControllerPad_Right
}
