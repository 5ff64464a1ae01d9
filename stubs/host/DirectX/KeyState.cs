// Stand-in for the bundled DirectX wrapper's raw keyboard message enum (Libraries.SharpDX.RawInput.KeyState):
// the window message of a raw keyboard record.
namespace Rewired.Libraries.SharpDX.RawInput {
    public enum KeyState {
        KeyFirst = 256, KeyDown = 256, KeyUp = 257, Char = 258, DeadChar = 259, SystemKeyDown = 260, SystemKeyUp = 261,
        SystemChar = 262, SystemDeadChar = 263, KeyLast = 264,
    }
}
