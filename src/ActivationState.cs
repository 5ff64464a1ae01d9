/// <summary>
/// Active maps to one and Inactive to zero, so a default value is Inactive.
/// </summary>
internal enum ActivationState
{
	Active = 1,
	Inactive = 0
}
