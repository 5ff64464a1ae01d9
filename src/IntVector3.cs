/*
 * Declares a mutable value type holding three integer components in public fields.
 */
using UnityEngine;
using System.Security;

internal struct IntVector3
{
    public int X;

    public int Y;

    public int Z;
}
