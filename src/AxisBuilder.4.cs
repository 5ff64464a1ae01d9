/*
 * Declares the contract for collecting axes one at a time and then finishing.
 */
using Rewired.Utils.Interfaces;

internal abstract class AxisBuilder {
    public abstract void AddAxis ( HidAxis p0 );
    public abstract void Finish ();
}
