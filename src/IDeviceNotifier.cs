/*
 * Contract exposing connected, disconnected and disconnect-pending events plus a Refresh method.
 */
using System;

internal interface IDeviceNotifier
{
	event Action<EventArgs> DeviceConnectedEvent;
	event Action<EventArgs> DeviceDisconnectedEvent;
	event Action<EventArgs> DeviceDisconnectPendingEvent;

	void Refresh();
}
