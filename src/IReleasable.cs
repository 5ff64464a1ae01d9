/// <summary>
/// Contract for an object that reports IsEnabled and can be polled.
/// </summary>
internal interface IReleasable
{
	bool IsEnabled { get; }

    void Poll();
}
