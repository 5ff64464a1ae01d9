/// <summary>
/// Callback that receives one DeviceEventData; IHidDevice.RegisterDataCallback takes this type.
/// </summary>
internal delegate void DataCallback(DeviceEventData data);
