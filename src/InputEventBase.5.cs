/// <summary>
/// Base for input events. A static counter hands out event ids, and ToString prints the id and the
/// timestamp.
/// </summary>
internal abstract class InputEventBase
{
	public uint EventId;

	public double Timestamp;

	private static uint nextEventId;

	public void AssignNextEventId()
	{
		InputEventBase inputEvent = this;
		uint num;
		// uint.MaxValue is never handed out. At that point the counter restarts, and the next two
		// events both receive 0.
		if (nextEventId != uint.MaxValue)
		{
			num = nextEventId;
			nextEventId = num + 1;
		}
		else
		{
			num = (nextEventId = 0u);
		}
		inputEvent.EventId = num;
	}

	public override string ToString()
	{
		string text = "";
		text = text + "eventId: " + EventId + "\n";
		return text + "timestamp: " + Timestamp + "\n";
	}
}
