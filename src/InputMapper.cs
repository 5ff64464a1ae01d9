using System;

/// <summary>
/// Snapshot of one controller element event, filled either from a managed record or from a native
/// event pointer; each fill takes a new event id.
/// </summary>
internal class DeviceSnapshot : InputEvent {

	public DeviceSnapshot() {
	}

	public void CopyFrom(ref ControllerDataRecord data) {
		this.ControllerKind = data.duBvnyJFOeCFDezpNmoiCxXdrsYI;
		this.Timestamp2 = data.yGenyqWFRLCeLAqQgQXAUWnRQqf;
		this.DeviceHandle = data.hkoqkFVaopvzeKFGhBUNmgcMfZHH;
		this.ExtraInformation = data.YHXAguJAOyueNHtZGNvWxytoLeuB;
		this.Element = data.mfLQyLKDyjENfrQpoCIiHpaizLVs;
		this.Index = data.PdGrSTejeMIUGHIATVhvarkmVXz;
		this.Value = data.ZxLWgaHJgWxkyyPJcXkDgdlCpGH;
		this.Range = data.pSNbXjwEgubhJljtuGzCbyVOFHk;
		// Stamped with the Rewired clock at copy time, separate from Timestamp2, which comes from
		// the source record.
		this.Timestamp = Rewired.ReInput.realTime;
		// Called last so the id is taken only after every field is written.
		this.AssignEventId();
	}

	/// <summary>
	/// Unlike the managed overload, this leaves Timestamp unchanged, so a reused instance keeps the
	/// time of its previous fill unless the caller sets it.
	/// </summary>
	public unsafe void CopyFrom(NativeInputEvent* data) {
		this.ControllerKind = (DeviceKind)data->OmTfWfEPkblqxqGBBhxhWGTWllWn.soaVffaPNWCtMeTrCgXbhhYVlMW.aWwqMYatauVYLGyldkKXJnhExHc.duBvnyJFOeCFDezpNmoiCxXdrsYI;
		this.Timestamp2 = data->OmTfWfEPkblqxqGBBhxhWGTWllWn.soaVffaPNWCtMeTrCgXbhhYVlMW.SBOaFxADmMCchLEjvNkqvfriOZH;
		this.DeviceHandle = data->MIdfQFJfVOSVnGjYublQRexMaNN.hkoqkFVaopvzeKFGhBUNmgcMfZHH;
		this.ExtraInformation = data->OmTfWfEPkblqxqGBBhxhWGTWllWn.soaVffaPNWCtMeTrCgXbhhYVlMW.YHXAguJAOyueNHtZGNvWxytoLeuB;
		this.Element = (HardwareElement)data->OmTfWfEPkblqxqGBBhxhWGTWllWn.soaVffaPNWCtMeTrCgXbhhYVlMW.HNUKQzmJONHCWhmDVZfWtnNnaAz;
		this.Index = data->OmTfWfEPkblqxqGBBhxhWGTWllWn.soaVffaPNWCtMeTrCgXbhhYVlMW.aWwqMYatauVYLGyldkKXJnhExHc.NtKQVsaTgRaTmpXSfOXiHfyeTlT;
		this.Value = data->OmTfWfEPkblqxqGBBhxhWGTWllWn.soaVffaPNWCtMeTrCgXbhhYVlMW.kQpOAaevaybQuFdvQTiVvMDbTKu;
		this.Range = data->OmTfWfEPkblqxqGBBhxhWGTWllWn.soaVffaPNWCtMeTrCgXbhhYVlMW.XjEYOoqvEQTJdadeUGRtaPJISZh;
		this.AssignEventId();
	}

	public DeviceKind ControllerKind;
	public uint Timestamp2;
	public IntPtr DeviceHandle;
	public uint ExtraInformation;
	public HardwareElement Element;
	public int Index;
	public int Value;
	public int Range;
}

internal class KeyEventInfo : InputEvent {

	public KeyEventInfo() {
	}

	/// <summary>
	/// Each fill overwrites every field, so one instance can be reused for successive key events.
	/// </summary>
	public void CopyFrom(ref MouseInputData data) {
		this.DeviceHandle = data.hkoqkFVaopvzeKFGhBUNmgcMfZHH;
		this.ExtraInformation = data.YHXAguJAOyueNHtZGNvWxytoLeuB;
		this.Key = data.yCyYVDFmivActxOHqekBxlKJiQYd;
		this.MakeCode = data.npyCcoJoOiPaCzYtJYkGHAjnUif;
		this.ScanFlags = data.oUxVKHSTAItrxfFNsqMgkZXUusc;
		this.State = data.yDqQRrKRiQkHeBUjnHTrWaDojaD;
		this.Timestamp = Rewired.ReInput.realTime;
		this.AssignEventId();
	}

	/// <summary>
	/// Like the controller overload, this sets no Timestamp and reads through an unchecked pointer.
	/// </summary>
	public unsafe void CopyFrom(NativeInputEvent* data) {
		this.DeviceHandle = data->MIdfQFJfVOSVnGjYublQRexMaNN.hkoqkFVaopvzeKFGhBUNmgcMfZHH;
		this.ExtraInformation = data->OmTfWfEPkblqxqGBBhxhWGTWllWn.DAhCtVCHqkcXIbzOdxQhYctAGdK.YHXAguJAOyueNHtZGNvWxytoLeuB;
		this.Key = (Rewired.Libraries.SharpDX.Windows.Forms.Keys)data->OmTfWfEPkblqxqGBBhxhWGTWllWn.DAhCtVCHqkcXIbzOdxQhYctAGdK.mlwQwttGXaCffMqeHDbXrmBKCMQf;
		this.MakeCode = data->OmTfWfEPkblqxqGBBhxhWGTWllWn.DAhCtVCHqkcXIbzOdxQhYctAGdK.npyCcoJoOiPaCzYtJYkGHAjnUif;
		this.ScanFlags = data->OmTfWfEPkblqxqGBBhxhWGTWllWn.DAhCtVCHqkcXIbzOdxQhYctAGdK.HNUKQzmJONHCWhmDVZfWtnNnaAz;
		this.State = data->OmTfWfEPkblqxqGBBhxhWGTWllWn.DAhCtVCHqkcXIbzOdxQhYctAGdK.MQjcjWiIpoPOonrfBfDSbqaGuuy;
		this.AssignEventId();
	}

	public override string ToString() {
		string output = "";
		output += "device: " + DeviceHandle + "\n";
		output += "extraInformation: " + ExtraInformation + "\n";
		output += "key: " + Key + "\n";
		output += "makeCode: " + MakeCode + "\n";
		output += "scanCodeFlags: " + ScanFlags + "\n";
		output += "state: " + State + "\n";
		// One "name: value" line per field, followed by the base text.
		return output + base.ToString();
	}

	public IntPtr DeviceHandle;
	public int ExtraInformation;
	public Rewired.Libraries.SharpDX.Windows.Forms.Keys Key;
	public int MakeCode;
	public Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags ScanFlags;
	public Rewired.Libraries.SharpDX.RawInput.KeyState State;
}
