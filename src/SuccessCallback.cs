/// <summary>
/// Callback given one flag telling whether the operation succeeded.
/// </summary>
internal delegate void SuccessCallback(bool success);
