/*
 * Disposable handle that also exposes a settable inner IDisposable.
 */
using System;

internal interface IResourceHandle : IDisposable
{
    IDisposable InnerDisposable { get; set; }
}
