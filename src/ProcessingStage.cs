/// <summary>
/// Nine stages numbered 0 to 8 in declared order, with Idle first and Finished last.
/// </summary>
internal enum ProcessingStage
{
	Idle = 0,
	Queued = 1,
	Reading = 2,
	Decoding = 3,
	Rendering = 4,
	Compositing = 5,
	Presenting = 6,
	Flushing = 7,
	Finished = 8
}
