/// <summary>
/// Names two integer result values: access denied and bad format.
/// </summary>
internal enum ResultCode
{
	ErrorAccessDenied = 268435459,
	ErrorBadFormat = 268435461
}
