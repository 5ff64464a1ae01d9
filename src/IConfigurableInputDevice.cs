/*
 * Extends the disposable IInputDevice with an index setter and effect parameters passed through a
 * native pointer.
 */
using Rewired;

internal interface IConfigurableInputDevice : System.IDisposable, IInputDevice
{
	void SetEffectParameters(System.IntPtr p0, int p1, int p2, int p3, double p4);

	void SetIndex(int index);
}
