// Moved here from Rewired_Windows.2.3.cs (IToggleable) and renamed to the name and member that
// JoystickInputManager uses: the same one-setter interface under another name.
internal interface IJoystickInputSource
{
   bool UseXInput { set; }
}
