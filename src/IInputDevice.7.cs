/*
 * Disposable device contract: acquire or release the device, check whether it is attached, bind a
 * window handle, and signal that an update has finished.
 */
using Rewired;

internal interface IInputDevice : System.IDisposable
{
	void SetUpdateLoop(UpdateLoopType p0);

	void UpdateFinished();

	void Acquire();

	void Unacquire();

	bool IsAttached();

	void SetWindowHandle(System.IntPtr p0);
}
