using System.Collections.Generic;
using Rewired;
using StandIn;
using Xunit;

public class RawInputTests {

    // one host frame: the frame's WM_INPUT arrives with the clock, the host updates the source and the
    // Update loop of the keyboard and mouse, then reads their controller data
    static void NextFrame(WindowsInputStart start) {
        DeviceFile.NextFrame();
        start.rawInput.Update();
        start.keyboard.UpdateKeyboard(UpdateLoopType.Update);
        start.mouse.UpdateUpdateLoopSetting(UpdateLoopType.Update);
    }

    static string KeysHeld(WindowsInputStart start) {
        ControllerDataUpdater data = new ControllerDataUpdater(Consts.keyboardKeyCount, 0);
        start.keyboard.UpdateInputData(data);
        List<string> held = new List<string>();
        for (int i = 0; i < data.buttonValues.Length; i++) if (data.buttonValues[i]) held.Add(Consts.keyboardKeyNames[i]);
        return string.Join(" ", held);
    }

    static List<string> KeysPerFrame(string file, int frames) {
        DeviceFile.Load(file);
        List<string> result = new List<string>();
        using (WindowsInputStart start = WindowsInputStart.Start()) {
            for (int f = 0; f < frames; f++) {
                NextFrame(start);
                result.Add(KeysHeld(start));
            }
        }
        return result;
    }

    // A held across frames, A with left shift, an unmapped key (F16) dropped, a tap within one frame
    [Fact]
    public void StartClass_KeyboardReportsKeysHeldPerFrame() {
        Assert.Equal(new[] { "A", "A LeftShift", "A", "Space" }, KeysPerFrame("data/rawinput-keyboard.txt", 4));
    }

    // a held key is kept on focus loss while the game runs in the background (background=1) and cleared
    // when input is no longer allowed
    [Fact]
    public void StartClass_FocusLossClearsHeldKeysUnlessInBackground() {
        try {
            Assert.Equal(new[] { "A", "A", "A", "" }, KeysPerFrame("data/rawinput-focus.txt", 4));
        } finally {
            ReInput.inputAllowed = true;
        }
    }

    // relative moves are summed at half scale with y turned up, wheel deltas become notches, a button
    // counts down in the frame it is pressed
    [Fact]
    public void StartClass_MouseReportsDeltasButtonsAndWheelPerFrame() {
        DeviceFile.Load("data/rawinput-mouse.txt");
        List<string> frames = new List<string>();
        using (WindowsInputStart start = WindowsInputStart.Start()) {
            ControllerDataUpdater data = new ControllerDataUpdater(5, 4);
            for (int f = 0; f < 3; f++) {
                NextFrame(start);
                start.mouse.UpdateInputData(data);
                float[] a = data.axisValues;
                frames.Add(a[0] + " " + a[1] + " " + a[2] + " " + a[3] + " " + (data.buttonValues[0] ? "left" : "-"));
            }
        }
        Assert.Equal(new[] { "6 1 0 0 -", "0 0 -3 0 left", "0 0 0 1 -" }, frames);
    }

    // raw input gives the generic shift, control and alt keys; the keyboard resolves the side from the
    // scan code (shift) or the E0 flag (control, alt); right alt is both AltGr and RightAlt
    [Fact]
    public void Keyboard_ResolvesModifierSides() {
        Assert.Equal(new[] { "RightShift", "RightControl", "LeftControl", "RightAlt AltGr", "LeftAlt", "" },
            KeysPerFrame("data/rawinput-modifiers.txt", 6));
    }

    // the keyboard counts the raw input keyboards (RawInputManager.TryGetDeviceCount): when the count drops,
    // held keys are cleared (A stays held but is no longer reported); when it does not, they stay
    [Fact]
    public void Keyboard_ClearsHeldKeysOnlyWhenAKeyboardLeaves() {
        DeviceFile.Load("data/rawinput-devices.txt");
        using (WindowsInputStart start = WindowsInputStart.Start()) {
            int count;
            Assert.True(RawInputManager.TryGetDeviceCount(ViewMode.Keyboard, out count));
            Assert.Equal(2, count);
            Assert.True(RawInputManager.TryGetDeviceCount(ViewMode.Mouse, out count));
            Assert.Equal(1, count);
            NextFrame(start);
            start.keyboard.HandleLayoutChange(true);
            Assert.Equal("A", KeysHeld(start));
            NextFrame(start);
            start.keyboard.HandleLayoutChange(true);
            Assert.Equal("", KeysHeld(start));
        }
    }
}
