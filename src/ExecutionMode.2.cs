// Token: 0x0200018A RID: 394
internal enum ExecutionMode
{
	// Token: 0x0400104B RID: 4171
	Synchronous,
	// Token: 0x0400104C RID: 4172
	Asynchronous
}
