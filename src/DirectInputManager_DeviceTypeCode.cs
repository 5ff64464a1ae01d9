internal partial class DirectInputManager
{
	/// <summary>
	/// Values run consecutively from 17, so each member's number equals its value.
	/// </summary>
	enum DeviceTypeCode
	{
		ExtraButton17 = 17,
		ExtraButton18,
		ExtraButton19,
		ExtraButton20,
		ExtraButton21,
		ExtraButton22,
		ExtraButton23,
		ExtraButton24,
		ExtraButton25,
		ExtraButton26,
		ExtraButton27,
		ExtraButton28,
	}
}
