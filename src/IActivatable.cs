/// <summary>
/// A set-only property lets callers switch an implementer between active and inactive.
/// </summary>
internal interface IActivatable
{
	bool IsActive { set; }
}
