/*
 * Base for timed input events whose ids come from one static counter.
 */
using UnityEngine;

using Rewired.Utils.Interfaces;
using Rewired.Utils.Classes.Utility;

internal abstract class InputEvent {
	public uint EventId;
	public float Timestamp;
	private static uint nextEventId;
	/// <summary>
	/// Ids count up from 0; uint.MaxValue is never handed out, and reaching it restarts the counter
	/// at 0.
	/// </summary>
	public void AssignEventId() {
		InputEvent space = this;
		uint id;
		if ((nextEventId != uint.MaxValue)) {
			id = nextEventId++;
		} else {
			id = 0;
			nextEventId = id;
		}
		space.EventId = id;
	}

	public override string ToString() {
		string text = "";
		text = string.Concat(text, "eventId: ", EventId, "\n");
		text = text + "timestamp: " + Timestamp + "\n";
		return text;
	}

}
