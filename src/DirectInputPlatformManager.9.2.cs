/*
 * Declares a private enum of connection type codes 17 through 28 for DirectInputPlatformManager.
 */
using Rewired;

internal partial class DirectInputPlatformManager : PlatformInputManager, IInputStateSink
{
  private enum ConnectionType
  {
    Code17 = 17,
    Code18 = 18,
    Code19 = 19,
    Code20 = 20,
    Code21 = 21,
    Code22 = 22,
    Code23 = 23,
    Code24 = 24,
    Code25 = 25,
    Code26 = 26,
    Code27 = 27,
    Code28 = 28,
  }
}
