/// <summary>
/// Three compression choices numbered 0 to 2 implicitly; Store is the default zero value.
/// </summary>
internal enum CompressionLevel
{
	Store,
	Fast,
	Maximum
}
