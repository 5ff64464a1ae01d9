/// <summary>
/// default(DeviceState2) is Idle, because Idle is 0.
/// </summary>
internal enum DeviceState2 : int {
    Idle = 0,
    Active = 1,
    Faulted = 2,
}
