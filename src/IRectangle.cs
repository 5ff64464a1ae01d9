/// <summary>
/// Mutable integer left, top, right and bottom edges of a rectangle.
/// </summary>
internal unsafe interface IRectangle {
	int Left {
		get;
		set;
	}

	int Top {
		get;
		set;
	}

	int Right {
		get;
		set;
	}

	int Bottom {
		get;
		set;
	}
}
