// The host's part for XInput vibration: picks an XInput library (XInputOverrides.DllVersion), calls
// XInputNative.SetState for user slots 0 to 3 with speeds that differ per slot, and prints each call's
// return code (1167: no pad in the slot) and the motor speeds each pad received.
using System;

internal static class XInputOutput {
    public static void SetVibration() {
        XInputOverrides.DllVersion = ProcessPhase.Dll1_4;
        for (int slot = 0; slot < 4; slot++) {
            VersionPair vibration = new VersionPair { Major = (ushort)(16000 * (slot + 1)), Minor = (ushort)(4000 * (slot + 1)) };
            int result = XInputNative.SetState(slot, vibration);
            int left, right;
            Console.WriteLine("  XInput " + XInputOverrides.DllVersion + " slot " + slot + ": SetState left=" + vibration.Major + " right=" + vibration.Minor +
                " returned " + result + (StandIn.XInputVibration.Received(slot, out left, out right) ? "; pad received left=" + left + " right=" + right : "; no pad received it"));
        }
    }
}
