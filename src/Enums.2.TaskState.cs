using System;


internal enum TaskState : int
{
    Idle = 0,
    Working = 1,
    Success = 2,
    Fail = 3,
}
