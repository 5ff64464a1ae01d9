using System;
using System.Runtime.InteropServices;

// Token: 0x020000B0 RID: 176
[Guid("00000000-0000-0000-C000-000000000046")]
internal interface IStatusProvider
{
	// Token: 0x06000591 RID: 1425
	int GetRefCount();
}
