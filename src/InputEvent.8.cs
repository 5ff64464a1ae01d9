/// <summary>
/// Base for the raw input events; a static counter shared by every subclass hands out event ids,
/// and when the counter reaches uint.MaxValue it resets to 0. ToString writes the id and timestamp,
/// one per line.
/// </summary>
internal abstract class InputEvent
{
	public uint EventId;

	public double Timestamp;

	private static uint idCounter;

	protected InputEvent()
	{
	}

	public void AssignEventId()
	{
		uint id;
		if (InputEvent.idCounter != uint.MaxValue)
		{
			id = InputEvent.idCounter;
			InputEvent.idCounter = id + 1u;
		}
		else
		{
			id = 0u;
			InputEvent.idCounter = id;
		}
		this.EventId = id;
	}

	public override string ToString()
	{
		string str = "";
		str = string.Concat(new object[] { str, "eventId: ", this.EventId, "\n" });
		str = string.Concat(new object[] { str, "timestamp: ", this.Timestamp, "\n" });
		return str;
	}
}
