/*
 * Declares a value type pairing a Keyboard field of type NativeHeader with a Mouse field of type
 * NativeUnion.
 */
using UnityEngine;
using System.Security;

internal struct NativeState
{
    public NativeHeader Keyboard;

    public NativeUnion Mouse;
}
