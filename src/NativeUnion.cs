using System.Runtime.InteropServices;

// Token: 0x020000E0 RID: 224
[StructLayout(LayoutKind.Explicit)]
internal struct NativeUnion
{
	// Token: 0x0400060A RID: 1546
	[FieldOffset(0)]
	public NativePointer AsPointer;

	// Token: 0x0400060B RID: 1547
	[FieldOffset(0)]
	public NativeDoubleValue AsDouble;

	// Token: 0x0400060C RID: 1548
	[FieldOffset(0)]
	public IntVector3 AsInteger;
}
