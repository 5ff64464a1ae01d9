/// <summary>
/// Exposes a descriptor record together with its array of parameters.
/// </summary>
internal interface IDeviceDescriptor {
	DescriptorInfo Descriptor {
		get;
	}
	DescriptorParameter[] Parameters {
		get;
	}
}
