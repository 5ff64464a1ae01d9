using Rewired;

/// <summary>
/// Gamepad with vibration motors. Valid motor indices run from 0 to MotorCount - 1.
/// </summary>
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

	/// <summary>
	/// If stopOtherMotors is true, the other motors are stopped while this one is set.
	/// </summary>
	void SetVibration(int motorIndex, float amount, bool stopOtherMotors);

	void StopVibration();

	bool IsMotorActive(int p0);

	float GetMotorLevel(int p0);

	int GetButtonIndex(int p0);

	int GetAxisIndex(int p0);

	void AttachTo(IGamepadDevice p0);

	void SetUpdateLoop(UpdateLoopType p0);

	void ResetState();
}
