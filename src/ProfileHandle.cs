/*
 * Gives three named entries fixed, non-sequential integer values.
 */
using UnityEngine;

internal enum ProfileHandle : int
{
    PreparsedData = 536870917,

    DeviceName = 536870919,

    DeviceInfo = 536870923
}
