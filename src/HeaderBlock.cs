using System;

// Token: 0x020000C1 RID: 193
[Flags]
internal enum HeaderBlock : short
{
	// Token: 0x04000569 RID: 1385
	DPadUp = 1,
	// Token: 0x0400056A RID: 1386
	DPadDown = 2,
	// Token: 0x0400056B RID: 1387
	DPadLeft = 4,
	// Token: 0x0400056C RID: 1388
	DPadRight = 8,
	// Token: 0x0400056D RID: 1389
	Start = 16,
	// Token: 0x0400056E RID: 1390
	Back = 32,
	// Token: 0x0400056F RID: 1391
	LeftThumb = 64,
	// Token: 0x04000570 RID: 1392
	RightThumb = 128,
	// Token: 0x04000571 RID: 1393
	LeftShoulder = 256,
	// Token: 0x04000572 RID: 1394
	RightShoulder = 512,
	// Token: 0x04000573 RID: 1395
	Guide = 1024,
	// Token: 0x04000574 RID: 1396
	A = 4096,
	// Token: 0x04000575 RID: 1397
	B = 8192,
	// Token: 0x04000576 RID: 1398
	X = 16384,
	// Token: 0x04000577 RID: 1399
	Y = -32768,
	// Token: 0x04000578 RID: 1400
	None = 0
}
