/*
 * Pairs a DeviceKey with an integer offset and length.
 */
using Rewired.HID;

internal struct ValueEntry
{
    public DeviceKey Key;

    public int Offset;

    public int Length;
}
