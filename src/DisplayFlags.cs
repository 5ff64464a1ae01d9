/// <summary>
/// Display setting codes, not marked Flags, though Display768 equals Display256 plus Display512.
/// </summary>
internal enum DisplayFlags
{
	Display1 = 1,
	Display2 = 2,
	Display32768 = 32768,
	Display256 = 256,
	Display512 = 512,
	Display768 = 768,
	Display1024 = 1024,
	Display3840 = 3840,
	Display65536 = 65536
}
