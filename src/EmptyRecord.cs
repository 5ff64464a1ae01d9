using System;

// Token: 0x0200010F RID: 271
[Flags]
internal enum EmptyRecord
{
	// Token: 0x040009EC RID: 2540
	All = 0,
	// Token: 0x040009ED RID: 2541
	RelativeAxis = 1,
	// Token: 0x040009EE RID: 2542
	AbsoluteAxis = 2,
	// Token: 0x040009EF RID: 2543
	Axis = 3,
	// Token: 0x040009F0 RID: 2544
	PushButton = 4,
	// Token: 0x040009F1 RID: 2545
	ToggleButton = 8,
	// Token: 0x040009F2 RID: 2546
	Button = 12,
	// Token: 0x040009F3 RID: 2547
	PointOfViewController = 16,
	// Token: 0x040009F4 RID: 2548
	Collection = 64,
	// Token: 0x040009F5 RID: 2549
	NoData = 128,
	// Token: 0x040009F6 RID: 2550
	AnyInstance = 16776960,
	// Token: 0x040009F7 RID: 2551
	ForceFeedbackActuator = 16777216,
	// Token: 0x040009F8 RID: 2552
	ForceFeedbackEffectTrigger = 33554432,
	// Token: 0x040009F9 RID: 2553
	Output = 268435456,
	// Token: 0x040009FA RID: 2554
	VendorDefined = 67108864,
	// Token: 0x040009FB RID: 2555
	Alias = 134217728,
	// Token: 0x040009FC RID: 2556
	Optional = -2147483648
}
