using System;

// Token: 0x0200010D RID: 269
[Flags]
internal enum DeviceOptions
{
	// Token: 0x040009D5 RID: 2517
	AllDevices = 0,
	// Token: 0x040009D6 RID: 2518
	AttachedOnly = 1,
	// Token: 0x040009D7 RID: 2519
	ForceFeedback = 256,
	// Token: 0x040009D8 RID: 2520
	IncludeAliases = 65536,
	// Token: 0x040009D9 RID: 2521
	IncludePhantoms = 131072,
	// Token: 0x040009DA RID: 2522
	IncludeHidden = 262144
}
