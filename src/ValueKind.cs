/// <summary>
/// Five kinds numbered 0 to 4, so default(ValueKind) is Undefined.
/// </summary>
internal enum ValueKind {
	Undefined,
	Primary,
	Secondary,
	Tertiary,
	Quaternary,
}
