using System;


internal enum ToggleState : int
{
    Disabled = 0,
    Enabled = 1,
}
