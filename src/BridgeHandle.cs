using Rewired;

// Token: 0x02000053 RID: 83
internal interface BridgeHandle
{
	// Token: 0x1700009A RID: 154
	// (get) Token: 0x06000330 RID: 816
	PlatformDeviceInfo Identity { get; }

	// Token: 0x06000331 RID: 817
	bool Matches(string deviceName, string productName, string devicePath, PidVid pidVid);
}
