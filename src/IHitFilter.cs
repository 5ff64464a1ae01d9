/// <summary>
/// Decides for each hit whether to accept it; the hit is passed by reference, so an implementation
/// can change the caller's value.
/// </summary>
internal interface IHitFilter
{
	bool Accepts(ref RayHit hit);
}
