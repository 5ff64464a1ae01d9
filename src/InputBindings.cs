/*
 * Keeps one static array of private records, each holding vendor and product ids, a device name,
 * connection state, player index, buffer size, generation and sensitivity.
 */
using UnityEngine;

internal static class InputBindings
{
    private static InputBindings.Binding[] bindings;

    private class Binding
    {
        public readonly ushort VendorId;

        public readonly ushort ProductId;

        public readonly string DeviceName;

        public readonly bool IsConnected;

        public readonly int PlayerIndex;

        public readonly int BufferSize;

        public readonly int Generation;

        public readonly float Sensitivity;
    }
}
