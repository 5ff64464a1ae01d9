using System;

// Token: 0x02000109 RID: 265
[Flags]
internal enum CooperativeLevel
{
	// Token: 0x040009C3 RID: 2499
	Exclusive = 1,
	// Token: 0x040009C4 RID: 2500
	NonExclusive = 2,
	// Token: 0x040009C5 RID: 2501
	Foreground = 4,
	// Token: 0x040009C6 RID: 2502
	Background = 8,
	// Token: 0x040009C7 RID: 2503
	NoWinKey = 16
}
