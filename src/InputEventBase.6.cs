/// <summary>
/// Common base for queued input events, carrying an id taken from one counter shared by every
/// subclass and a timestamp set by subclasses.
/// </summary>
internal abstract class InputEventBase
{
	public uint EventId;

	public float Timestamp;

	private static uint eventIdCounter;

	public void AssignEventId()
	{
		uint id;
		// Ids count up from 0. At uint.MaxValue the counter resets to 0, so MaxValue itself is
		// never handed out.
		if (InputEventBase.eventIdCounter != uint.MaxValue)
		{
			id = InputEventBase.eventIdCounter;
			InputEventBase.eventIdCounter = id + 1u;
		}
		else
		{
			id = 0u;
			InputEventBase.eventIdCounter = id;
		}
		this.EventId = id;
	}

	public override string ToString()
	{
		string text = "";
		return string.Concat(new object[]
		{
			text,
			"eventId: ",
			this.EventId,
			"\n",
			"timestamp: ",
			this.Timestamp,
			"\n"
		});
	}
}
