using System;

// Token: 0x02000124 RID: 292
[Flags]
internal enum MotionDataKind
{
	// Token: 0x04000D15 RID: 3349
	None = 0,
	// Token: 0x04000D16 RID: 3350
	Acceleration = 768,
	// Token: 0x04000D17 RID: 3351
	Force = 1024,
	// Token: 0x04000D18 RID: 3352
	Position = 256,
	// Token: 0x04000D19 RID: 3353
	Velocity = 512
}
