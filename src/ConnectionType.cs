/*
 * Lists how a device is attached; zero, the enum default, is Unknown.
 */
using UnityEngine;

internal enum ConnectionType : int
{
    Unknown = 0,

    USB = 1,

    Bluetooth = 2
}
