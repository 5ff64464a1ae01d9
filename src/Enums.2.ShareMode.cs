using System;


internal enum ShareMode : int
{
    Shared = 0,
    Exclusive = 1,
}
