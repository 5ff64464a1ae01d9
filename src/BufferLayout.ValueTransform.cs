using System;
using System.Runtime.InteropServices;


internal delegate TResult ValueTransform<in T1, out TResult>(T1 arg);
