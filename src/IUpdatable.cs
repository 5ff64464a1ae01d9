using System;
using Rewired;

// Token: 0x0200017B RID: 379
internal interface IUpdatable : IDisposable, IInputController
{
	// Token: 0x17000237 RID: 567
	// (get) Token: 0x060009CA RID: 2506
	int ButtonCount { get; }

	// Token: 0x17000238 RID: 568
	// (get) Token: 0x060009CB RID: 2507
	int AxisCount { get; }

	// Token: 0x17000239 RID: 569
	// (get) Token: 0x060009CC RID: 2508
	int HatCount { get; }

	// Token: 0x1700023A RID: 570
	// (get) Token: 0x060009CD RID: 2509
	int BallCount { get; }

	// Token: 0x1700023B RID: 571
	// (get) Token: 0x060009CE RID: 2510
	InputSource Source { get; }

	// Token: 0x1700023C RID: 572
	// (get) Token: 0x060009CF RID: 2511
	bool IsConnected { get; }

	// Token: 0x060009D0 RID: 2512
	float GetAxisValue(int index);

	// Token: 0x060009D1 RID: 2513
	bool GetButtonValue(int index);

	// Token: 0x060009D2 RID: 2514
	int GetHatValue(int index);
}
