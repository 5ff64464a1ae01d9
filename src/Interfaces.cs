/*
 * Defines the contracts for input filtering, position ranges, vibration and DirectInput-style
 * devices, along with a by-reference callback. Implementers of the device interfaces also take on
 * disposal through IDisposable.
 */
using System;

internal interface IInputFilter {
	/// <summary>
	/// The event is passed by reference, so a filter can change it in place and also return whether
	/// it accepts it.
	/// </summary>
	bool Accept(ref InputEvent inputEvent);
}

internal interface IPositionBounds {
	int Minimum {
		get;
		set;
	}
	int Maximum {
		get;
		set;
	}
	int Offset {
		get;
		set;
	}
	int Length {
		get;
		set;
	}
}

internal interface IVibrationController : IDisposable {
	int MotorCount {
		get;
	}
	bool HasRumble {
		get;
	}
	float GetVibration(int motorIndex);
	void SetVibration(int motorIndex, float amount, bool stopOtherMotors);
	void StopVibration();
	bool IsVibrating(int motorIndex);
	float GetMotorStrength(int motorIndex);
	int GetAxisValueIndex(int index);
	int GetButtonIndex(int index);
	void Attach(IVibrationController controller);
	void Update(Rewired.UpdateLoopType updateLoop);
	void Shutdown();
}

internal interface IDirectInputDevice : IDisposable {
	void Update(Rewired.UpdateLoopType updateLoop);
	void UpdateFinished();
	void Acquire();
	void Unacquire();
	bool IsAttached();
	void SetWindowHandle(IntPtr windowHandle);
}

/// <summary>
/// Extends IDirectInputDevice, so every force feedback device must also supply the update, acquire,
/// attach check and window handle members. Listing IDisposable again adds nothing, because it is
/// already inherited.
/// </summary>
internal interface IForceFeedbackDevice : IDisposable, IDirectInputDevice {
	void UploadEffect(IntPtr buffer, int offset, int length, int count, double timeoutInMilliseconds);
	void SetGain(int gain);
}

/// <summary>
/// Passes an untyped owner object and the value by reference, so the callback can both read and
/// replace the value.
/// </summary>
internal delegate void RefValueCallback<T>(object obj, ref T value);
