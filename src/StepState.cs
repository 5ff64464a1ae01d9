/// <summary>
/// Each value is numbered explicitly, and default(StepState) is Pending because it is zero.
/// </summary>
internal enum StepState : int
{
    Pending = 0,
    Running = 1,
    Completed = 2,
    Cancelled = 3,
    Expired = 4
};
