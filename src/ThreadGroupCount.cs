/// <summary>
/// Three integer dimensions; a default instance has X, Y and Z all zero.
/// </summary>
internal struct ThreadGroupCount
{
	public int X;

	public int Y;

	public int Z;
}
