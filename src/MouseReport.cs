#pragma warning disable 1591
using System;

internal class MouseReport : InputEventBase
{

	public ButtonFlags Buttons;

	public uint Flags;

	public System.IntPtr Device;

	public uint ExtraInformation;

	public MouseButtonFlags ButtonFlags;

	public int DeltaX;

	public int DeltaY;

	public int WheelDelta;

    #region Per-class Members

	/// <summary>
	/// Copies a managed mouse record and stamps it with ReInput.realTime before taking a new event
	/// id.
	/// </summary>
	public void Update(ref MouseInputData data) {
		this.Buttons = data.SwIgGolprtzFzezaJyrAbTaIMfH;
		this.Flags = data.LglemSyRmIpmDLgSqpOZYdzmAeui;
		this.Device = data.IBpBxdjLRgjBqNRKtJMSslqfAxW;
		this.ExtraInformation = data.vGEnwCmpGtUwZqFcOpBPmhUROZl;
		this.ButtonFlags = data.RgIBjfgrXuPlhimryzOplCsPtpQ;
		this.DeltaX = data.ePuSkyWDSfCkQhWQMPHiIalNwbYr;
		this.DeltaY = data.cQGlEZrLlXCghtHrouQOgrRpqKJ;
		this.WheelDelta = data.EzUCsLCKfbSTRJyjqHGVStcbsfvF;
		Timestamp = Rewired.ReInput.realTime;
		AssignEventId();
	}

	/// <summary>
	/// Unlike the managed overload, this one leaves Timestamp unchanged, so a reused report keeps
	/// the time from its previous fill unless the caller sets it.
	/// </summary>
	public unsafe void Update(NativeRawInput* rawInput) {
		this.Buttons = (global::ButtonFlags)(*rawInput).bZMVzPjXpoYcrJZeFdUoOFGxTEH.BSdFYPOHiRtySrcrAWqkpAWqKVD.BCveTyAVBrUaXFkfbNUAZBzfOtj.SwIgGolprtzFzezaJyrAbTaIMfH;
		this.Flags = (*rawInput).bZMVzPjXpoYcrJZeFdUoOFGxTEH.BSdFYPOHiRtySrcrAWqkpAWqKVD.dVZjzFuiNLdAtECnpwgvpdnJhjWd;
		// The device handle comes from the raw input header, while every other field comes from
		// the mouse part of the data union.
		this.Device = (*rawInput).hgyZwbvTCTEetLqdwmlZJoileCAd.IBpBxdjLRgjBqNRKtJMSslqfAxW;
		this.ExtraInformation = (*rawInput).bZMVzPjXpoYcrJZeFdUoOFGxTEH.BSdFYPOHiRtySrcrAWqkpAWqKVD.vGEnwCmpGtUwZqFcOpBPmhUROZl;
		this.ButtonFlags = (MouseButtonFlags)(*rawInput).bZMVzPjXpoYcrJZeFdUoOFGxTEH.BSdFYPOHiRtySrcrAWqkpAWqKVD.kGPhBZOKnQdtEoXTZQDVviTMiEw;
		this.DeltaX = (*rawInput).bZMVzPjXpoYcrJZeFdUoOFGxTEH.BSdFYPOHiRtySrcrAWqkpAWqKVD.BCveTyAVBrUaXFkfbNUAZBzfOtj.cJJBMYGJHYaroktMtuNfLTaZnTM;
		this.DeltaY = (*rawInput).bZMVzPjXpoYcrJZeFdUoOFGxTEH.BSdFYPOHiRtySrcrAWqkpAWqKVD.HHyAHSQOZpLsmOfbSqyWhJVMnot;
		this.WheelDelta = (*rawInput).bZMVzPjXpoYcrJZeFdUoOFGxTEH.BSdFYPOHiRtySrcrAWqkpAWqKVD.qsgUFyUjIRJxTbGpGrSKuEDvmiM;
		AssignEventId();
	}

    #endregion

}
