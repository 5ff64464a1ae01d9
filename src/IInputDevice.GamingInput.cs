// The interface HidDevice3 implements. Its callers use it only as the sender type of ChangeEventHandler,
// so it carries no members.
internal interface IInputDevice {
}
