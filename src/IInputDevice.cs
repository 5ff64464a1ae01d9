/*
 * The contract for an input device, which is disposable. It exposes identity and status
 * properties, per-loop Update and UpdateFinished hooks, Initialize, Shutdown and TryConnect
 * lifecycle calls, rumble output and a state reset.
 */
using System;
using Rewired;
using Rewired.Controller;

internal interface IInputDevice : IDisposable
{
	string ProductName { get; }

	string DeviceDescription { get; }

	int InstanceIndex { get; }

	int SlotIndex { get; }

	PidVid Identifier { get; }

	Guid InstanceGuid { get; }

	InputSourceKind SourceKind { get; }

	bool IsActive { get; }

	Extension ControllerExtension { get; }

	bool IsEnabled { get; }

	int UpdateCount { get; }

	void Update(UpdateLoopType updateLoop);

	void UpdateFinished();

	void Initialize();

	void Shutdown();

	bool TryConnect();

	void SetRumble(int motorIndex, float level, bool stopOthers);

	void ClearState();
}
