// Input manager for Windows platform

internal partial class DirectInputPlatformManager : Rewired.PlatformInputManager, IInputStateSink {}
