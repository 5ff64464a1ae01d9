/// <summary>
/// Four modes numbered 0 to 3, so default(ReadMode) is First.
/// </summary>
internal enum ReadMode {
	First,
	Second,
	Third,
	Fourth,
}
