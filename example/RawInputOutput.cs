// The host's part for the Raw Input source: each frame it updates the source, the unified keyboard and the
// unified mouse for the Update loop, reads their controller data and prints the keys held and the mouse
// deltas, wheels and buttons.
using System;
using System.Collections.Generic;
using Rewired;

internal sealed class RawInputOutput {
    static readonly string[] mouseButtons = { "left", "right", "middle", "x1", "x2" };
    readonly WindowsInputStart start;
    readonly ControllerDataUpdater keyboardData = new ControllerDataUpdater(Consts.keyboardKeyCount, 0);
    readonly ControllerDataUpdater mouseData = new ControllerDataUpdater(mouseButtons.Length, 4);

    public RawInputOutput(WindowsInputStart start) { this.start = start; }

    public void Frame() {
        start.rawInput.Update();
        start.keyboard.UpdateKeyboard(UpdateLoopType.Update);
        start.mouse.UpdateUpdateLoopSetting(UpdateLoopType.Update);
        Console.WriteLine("  keyboard: " + KeysHeld());
        Console.WriteLine("  mouse: " + MouseState());
        ReInput.RaiseUpdateEnded(UpdateLoopType.Update);
    }

    // the keys the keyboard reports down this frame, by the host's key names
    public string KeysHeld() {
        start.keyboard.UpdateInputData(keyboardData);
        List<string> held = new List<string>();
        for (int i = 0; i < keyboardData.buttonValues.Length; i++) if (keyboardData.buttonValues[i]) held.Add(Consts.keyboardKeyNames[i]);
        return held.Count == 0 ? "-" : string.Join(" ", held);
    }

    // the mouse's movement and wheel deltas of this frame and the buttons it reports down
    public string MouseState() {
        start.mouse.UpdateInputData(mouseData);
        float[] a = mouseData.axisValues;
        List<string> down = new List<string>();
        for (int i = 0; i < mouseData.buttonValues.Length; i++) if (mouseData.buttonValues[i]) down.Add(mouseButtons[i]);
        return "x=" + a[0] + " y=" + a[1] + " wheel=" + a[2] + " hwheel=" + a[3] + " buttons=" + (down.Count == 0 ? "-" : string.Join(" ", down));
    }
}
