/// <summary>
/// Declares a callback that takes a sender and a value by reference, plus a lifecycle-state enum
/// and an on/off enum.
/// </summary>
internal delegate void RefValueHandler<T>(object obj, ref T value);

internal enum StateCode { 

    /// <summary>
    /// Being zero, Idle is the default for any StateCode field that is never assigned.
    /// </summary>
    Idle = 0, 
    Starting = 1, 
    Running = 2, 
    Paused = 3, 
    Resuming = 4, 
    Stopping = 5, 
    Stopped = 6, 
    Failed = 7, 
    Retrying = 8, 
    Cancelled = 9, 
    Completed = 10, 
} 

internal enum ToggleState { 

    Off = 0, 
    On = 1, 
} 
