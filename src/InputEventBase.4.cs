internal abstract class InputEventBase {
    /// <summary>
    /// ID for debugging purposes.
    /// </summary>
    public uint EventId;
    /// <summary>
    /// The time at which the event occurred. 
    /// </summary>
    public double Timestamp;

    static uint _idCounter;


    /// <summary>
    /// The counter is shared by all events. After reaching uint.MaxValue, the next id is 0.
    /// </summary>
    public void AssignEventId() {
        EventId =
            _idCounter < uint.MaxValue ?
                _idCounter++
            :
                _idCounter = 0;
    }

    public override string ToString() {
        string s = "";
        s += "eventId: " + this.EventId + "\n";
        s += "timestamp: " + this.Timestamp + "\n";
        return s;
    }
}
