// Stand-in for the XInput pads' side of vibration: reads back the motor speeds that the native XInput
// stand-in kept for each user slot (XInputSetState), so the host example and the tests can show what
// reached a pad.
using System.Runtime.InteropServices;

namespace StandIn {
    public static class XInputVibration {
        [DllImport("standin")] static extern int StandIn_XInputVibration(int userIndex, out int left, out int right);

        // whether the pad in this user slot (0-3) has received any vibration, and the left and right motor
        // speeds it received last
        public static bool Received(int userIndex, out int left, out int right) {
            return StandIn_XInputVibration(userIndex, out left, out right) != 0;
        }
    }
}
