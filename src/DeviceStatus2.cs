// Token: 0x02000149 RID: 329
internal enum DeviceStatus2
{
	// Token: 0x04000ECD RID: 3789
	NonOverlapped,
	// Token: 0x04000ECE RID: 3790
	Overlapped
}
