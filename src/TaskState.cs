/// <summary>
/// Task states numbered 0 to 3, with Idle as the default zero value.
/// </summary>
internal enum TaskState : int {
	Idle = 0,
	Working = 1,
	Success = 2,
	Fail = 3,
}
