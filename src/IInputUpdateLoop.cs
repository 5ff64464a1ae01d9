/*
 * A disposable input update loop contract; Begin takes an UpdateLoopType, and TryAdvance returns a
 * bool.
 */
using System;
using Rewired;

internal interface IInputUpdateLoop : IDisposable {
    void Begin (UpdateLoopType updateLoop);
    void Update ();
    void Reset ();
    void Flush ();
    bool TryAdvance ();
}
