using System;

/// <summary>
/// Base of the raw input records that the Raw Input source hands to its keyboard and HID readers. A
/// record is filled in place and reused; AssignNextEventId stamps it with the next record id once its
/// fields are set.
/// </summary>
internal abstract class InputRecord
{
    public uint eventId;
    public IntPtr hwnd;
    public double timestamp;

    private static uint nextEventId;

    public double TimeStamp
    {
        get { return timestamp; }
        set { timestamp = value; }
    }

    public void ClearValues()
    {
        eventId = 0u;
        hwnd = IntPtr.Zero;
        timestamp = 0.0;
    }

    protected void AssignNextEventId()
    {
        // Ids are shared by every record type; uint.MaxValue is never handed out.
        if (nextEventId == uint.MaxValue)
        {
            nextEventId = 0u;
        }
        eventId = nextEventId++;
    }
}
