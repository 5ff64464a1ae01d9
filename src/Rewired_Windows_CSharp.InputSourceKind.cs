using System;
using System.Runtime.InteropServices;

[Flags]
enum InputSourceKind : int {
    None = 0,
    Flag1 = 1,
    Flag256 = 256,
    Flag65536 = 65536,
    Flag131072 = 131072,
    Flag262144 = 262144,
}
