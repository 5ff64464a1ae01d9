// Written for the build: the interface HidDevice3 implements (the project's own type). None of the eleven
// IInputDevice copies in the first commit fits HidDevice3 (each asks for members it does not have); its
// callers use it only as the sender type of ChangeEventHandler, so it carries no members.
internal interface IInputDevice {
}
