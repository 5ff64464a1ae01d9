using System.Runtime.InteropServices;

// Token: 0x020000C6 RID: 198
[StructLayout(LayoutKind.Sequential, Pack = 2, Size = 4)]
internal struct InputEventRecord
{
	// Token: 0x04000586 RID: 1414
	public ushort First;

	// Token: 0x04000587 RID: 1415
	public ushort Second;
}
