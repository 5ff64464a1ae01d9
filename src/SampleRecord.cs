/// <summary>
/// A default instance has a null or zero Source, zero Weight and Threshold, and IsActive false.
/// </summary>
internal struct SampleRecord
{
	public jWojPTfhfZqHaCVHArDxIIhAgJV Source;

	public float Weight;

	public float Threshold;

	public bool IsActive;
}
