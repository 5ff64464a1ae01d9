/// <summary>
/// Tests whether a device's name, identifier, path and PidVid match, and reports its ControllerApi.
/// </summary>
internal interface IDeviceMatcher {
	ControllerApi Identifier {
		get;
	}

	bool Matches(string name, string identifier, string path, Rewired.PidVid pidVid);
}
