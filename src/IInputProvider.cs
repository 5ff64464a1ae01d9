/*
 * Disposable input source queried by index for axes, hats, buttons, counts and stick positions.
 */
using System;

internal interface IInputProvider : IDisposable, IInputSource {
	InputSourceType SourceType {
		get;
	}

	float GetAxisValue(int index);

	int GetHatState(int index);

	bool IsButtonPressed(int index);

	int GetCount(int index);

	UnityEngine.Vector2 GetStickPosition(int index);
}
