/// <summary>
/// Base for timestamped input events; AssignEventId hands out sequential ids from a counter shared
/// by all instances and wraps to 0 when the counter reaches uint.MaxValue.
/// </summary>
internal abstract class InputEvent {
    public uint EventId;
    public double Timestamp;
    private static uint nextEventId;
    public void AssignEventId ()
    {
      uint id;
      if
      ( nextEventId != uint.MaxValue )
      {
        id = nextEventId;
        nextEventId = id + 1u;
      }
      else
      {
        id = 0u;
        nextEventId = id;
      }
      EventId = id;
    }
    public override string ToString ()
    {
      string s6 = "";
      s6 += "eventId: " + EventId + "\n";
      string a7 = s6 + "timestamp: " + Timestamp + "\n";
      return a7;
    }
}
