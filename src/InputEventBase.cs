/*
 * Base for input events that carry an id and a timestamp; AssignEventId takes ids from one static
 * counter shared by all event types, and ToString prints both fields on separate lines.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.ConstrainedExecution;
using System.Security.Permissions;
using WindowsWindowDriver = Rewired.Platforms.Windows.WindowsWindowDriver;
using Rewired.Utils;
using Rewired.Utils.Interfaces;
using Rewired.HID;
using Rewired.ComponentControls.Data;
using Rewired.Windows.RawInput;

/** <summary>Base class for input events</summary> */
internal abstract class InputEventBase {
	public uint eventId;
	public float timestamp;
	static uint nextEventId;

	public void AssignEventId() {
		// The counter wraps to 0 instead of handing out uint.MaxValue.
		this.eventId = nextEventId != uint.MaxValue ? nextEventId++ : (nextEventId = 0);
	}

	public override string ToString() {
		string s = "";
		s += "eventId: " + eventId + "\n";
		s += "timestamp: " + timestamp + "\n";
		return s;
	}

	protected InputEventBase() {
	}
}
