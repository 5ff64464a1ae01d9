using System;


internal enum FocusChangeKind
{
    None = 0,
    LostFocus = 1,
    GainedFocus = 2
}
