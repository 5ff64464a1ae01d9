using System;
using System.Runtime.InteropServices;


internal delegate void VoidCallback();
