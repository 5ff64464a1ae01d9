/// <summary>
/// Callback delegate that receives one bool; IHidDevice's async writes and reports take it.
/// </summary>
internal delegate void SuccessCallback(bool success);
