// The host's part for XInput vibration: picks the XInput 1.3 library (XInputOverrides.DllVersion), which
// routes both SetState and Enable, calls XInputNative.SetState for user slots 0 to 3 with speeds that differ
// per slot, and prints each call's return code (1167: no pad in the slot) and the motor speeds each pad
// received. On each application focus change it calls XInputNative.Enable (lost: 0, gained: 1) and prints
// what each pad received.
using System;

internal static class XInputOutput {
    public static void Listen() {
        XInputOverrides.DllVersion = ProcessPhase.Dll1_3;
        Rewired.ReInput.ApplicationFocusChangedEvent += focused => {
            int enable = focused ? 1 : 0;
            XInputNative.Enable(new RawInputRegistration { Value = enable });
            Console.WriteLine("XInput at frame " + StandIn.DeviceFile.Frame + ": Enable(" + enable + ")");
            for (int slot = 0; slot < 4; slot++)
                Console.WriteLine("  XInput " + XInputOverrides.DllVersion + " slot " + slot + ": " + Received(slot));
        };
    }

    public static void SetVibration() {
        for (int slot = 0; slot < 4; slot++) {
            VersionPair vibration = new VersionPair { LeftMotorSpeed = (ushort)(16000 * (slot + 1)), RightMotorSpeed = (ushort)(4000 * (slot + 1)) };
            int result = XInputNative.SetState(slot, vibration);
            Console.WriteLine("  XInput " + XInputOverrides.DllVersion + " slot " + slot + ": SetState left=" + vibration.LeftMotorSpeed + " right=" + vibration.RightMotorSpeed +
                " returned " + result + "; " + Received(slot));
        }
    }

    private static string Received(int slot) {
        int left, right;
        return StandIn.XInputVibration.Received(slot, out left, out right) ? "pad received left=" + left + " right=" + right : "no pad received it";
    }
}
