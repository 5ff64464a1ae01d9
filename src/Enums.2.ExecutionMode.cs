using System;


internal enum ExecutionMode : int
{
    Synchronous = 0,
    Asynchronous = 1,
}
