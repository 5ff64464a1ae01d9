/// <summary>
/// Exposes an integer rectangle through its left, top, right and bottom edges.
/// </summary>
internal interface IBounds
{
	int Left { get; }

	int Top { get; }

	int Right { get; }

	int Bottom { get; }
}
