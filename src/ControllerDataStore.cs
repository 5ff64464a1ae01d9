/*
 * Tests whether a data source matches a device by its names, hardware identifier and PidVid.
 */
using Rewired;

internal interface ControllerDataStore
{
    InputBackend Source { get; }

    bool MatchesDevice(
      string deviceName,
      string productName,
      string hardwareIdentifier,
      PidVid identifier);
}
