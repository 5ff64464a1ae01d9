// Token: 0x02000037 RID: 55
internal interface IInputManagerBridge
{
	// Token: 0x17000066 RID: 102
	// (get) Token: 0x060001F5 RID: 501
	// (set) Token: 0x060001F6 RID: 502
	BridgeHandle Locator { get; set; }
}
