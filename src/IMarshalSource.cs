using System;

// Token: 0x0200011D RID: 285
internal interface IMarshalSource<TManaged, in TNative> where TManaged : struct where TNative : struct, MarshalledStruct
{
	// Token: 0x060006E5 RID: 1765
	void MarshalFrom(IntPtr pointer);
}
