using System;
using System.Runtime.InteropServices;

enum ToggleState : int {
    Off = 0,
    On = 1,
}
