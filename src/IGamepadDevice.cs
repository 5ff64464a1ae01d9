/*
 * Gamepad contract covering connection state, per-motor vibration control and level queries,
 * button and axis index lookup, attaching to another IGamepadDevice, and update-loop selection; it
 * is disposable.
 */
using Rewired;

internal interface IGamepadDevice : System.IDisposable
{
	int MotorCount
	{
		get;
	}

	bool IsConnected
	{
		get;
	}

	float GetVibration(int motorIndex);

	void SetVibration(int motorIndex, float amount, bool stopOtherMotors);

	void StopVibration();

	bool IsMotorActive(int motorIndex);

	float GetMotorLevel(int motorIndex);

	int GetButtonIndex(int index);

	int GetAxisIndex(int index);

	void AttachTo(IGamepadDevice device);

	void SetUpdateLoop(UpdateLoopType updateLoop);

	void ResetState();
}
