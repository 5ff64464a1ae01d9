// Token: 0x0200016F RID: 367
internal enum InputState : byte
{
	// Token: 0x04000FAB RID: 4011
	Button,
	// Token: 0x04000FAC RID: 4012
	Axis,
	// Token: 0x04000FAD RID: 4013
	Hat,
	// Token: 0x04000FAE RID: 4014
	Ball
}
