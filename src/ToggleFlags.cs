/// <summary>
/// Pair of boolean switches; its default value has both set to false.
/// </summary>
internal struct ToggleFlags
{
	public bool IsEnabled;

	public bool IsVisible;
}
