using System;

// Token: 0x02000052 RID: 82
internal interface IResourceOwner
{
	// Token: 0x14000009 RID: 9
	event Action<EventArgs> StateChanged;

	// Token: 0x1400000A RID: 10
	event Action<EventArgs> Closed;

	// Token: 0x0600032F RID: 815
	void Refresh();
}
