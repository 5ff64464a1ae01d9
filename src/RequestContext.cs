/*
 * Declares two cases, where Any is zero and so the default, and Gamepad is one.
 */
using UnityEngine;

internal enum RequestContext : int
{
    Gamepad = 1,

    Any = 0
}
