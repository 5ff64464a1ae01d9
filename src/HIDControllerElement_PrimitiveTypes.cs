/*
 * HID report elements that turn raw report bits into usable values. Axis elements build a logical
 * range from the bit size when the declared one is unusable, sign-extend the raw value of signed
 * axes, and remap it onto a fixed physical range. Hat elements turn a raw value into an angle in
 * hundredths of a degree. Each constructor sets a rest value and calls Clear, so RawValue starts
 * at rest. Events draw ids from one shared static counter, and ColliderCastHit holds a callback
 * processor taken from a HIDControllerCallbackManager, which it can move to another manager.
 */
using System;
using Rewired.Utils;

// Base HID Element classes

class HidAxisElement : HidElement {

	public readonly bool IsSigned;
	private int signCheck;
	private int lowTrue;
	private bool dzQuantized;

	public readonly int LogicalMin;
	public readonly int LogicalMax;
	public readonly int ResetRawValue;
	public readonly int PhysicalMin;
	public readonly int PhysicalMax;
	public readonly int NullValue;

	public readonly uint Units;
	public readonly uint UnitsExponent;
	public readonly int ReportIndex;
	public uint RawValue;

	public virtual int Value {
		get {
			int rawValue = (int)RawValue;
			// Raw bits arrive unsigned, so a signed axis adds lowTrue above signCheck: for 8 bits,
			// signCheck is 127 and lowTrue is -256, so raw 200 becomes -56.
			if(IsSigned && dzQuantized && rawValue > signCheck) {
				rawValue += lowTrue;
			}
			// The comparison uses the sign-extended value, so a signed axis at 0 reads as
			// NullValue.
			if(rawValue == ResetRawValue) return NullValue;
			// Example: an unsigned axis with range 0..255 maps raw 255 to 65535 and raw 0 to
			// -65535, and the float result is truncated.
			return (int)RemapFloat(rawValue, LogicalMin, LogicalMax, PhysicalMin, PhysicalMax);
		}
	}
	
	public HidAxisElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton) 
		: base(reportId, usagePage, usage, dataIndex, bitSize) {

		LogicalMin = logicalMin;
		LogicalMax = logicalMax;
		Units = units;
		UnitsExponent = unitsExp;
		ReportIndex = reportIndex;

		IsSigned = logicalMin < 0 || logicalMax < 0;

		// A range is unusable when it is reversed or spans fewer than three values, such as 0..1.
		if(logicalMin > logicalMax || logicalMax - logicalMin < 2) {

			// Logical range is unusable, derive it from the bit size
			if(logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0) {
				IsSigned = false;
			}

			if(bitSize > 1 && bitSize < 32) {	
				// For bitSize 8, max is 256: a signed axis gets -128..127 and an unsigned one gets
				// 0..255 with rest value 128.
				int max = 1<<bitSize;
				if(IsSigned){
					ResetRawValue = 0;
					LogicalMin = (max>>1) * -1;
					LogicalMax = (max>>1) - 1;
				} else {
					ResetRawValue = max>>1;
					LogicalMin = 0;
					LogicalMax = max - 1;
				}
			} else if(IsSigned) {
				ResetRawValue = 0;
				LogicalMin = -32768;
				LogicalMax = 32767;
			} else {
				ResetRawValue = 32768;
				LogicalMin = 0;
				LogicalMax = 65535;
			}
		} else {
			// Resting value is the midpoint of the logical range. For 0..255 that is 127.
			ResetRawValue = LogicalMin + (LogicalMax - LogicalMin) / 2;
		}

		NullValue = 0;
		// The descriptor's physical bounds only feed the signed check above; the output range here
		// is fixed.
		PhysicalMin = -65535;
		PhysicalMax = 65535;

		if(IsSigned) {
			// ProcessThresholds leaves dzQuantized false for bit sizes outside 1..31, so Value
			// then does no sign extension.
			ProcessThresholds();
			// Replaces any reset value set above: a signed axis rests at the sign-extended value 0.
			ResetRawValue = 0;
		}
		
		// An axis button rests at 0 and maps onto 0..65535 instead of a centred range.
		if(isAxisButton) {
			LogicalMin = 0;
			ResetRawValue = 0;
			PhysicalMin = 0;
		}
		Clear();
	}
	
	public override void Clear() {
		RawValue = (uint)ResetRawValue;
	}

	/// <summary>
	/// A source range of about zero returns targetMin, which avoids a division by zero.
	/// </summary>
	private static float RemapFloat(float sourceValue, float sourceMin, float sourceMax, float targetMin, float targetMax)
	{
		float retnVal, sourceRange;
		sourceRange = sourceMax - sourceMin;
		if (MathTools.Approximately(sourceRange, 0f))
			return targetMin;
		retnVal = (sourceValue - sourceMin) * (targetMax - targetMin) / sourceRange + targetMin;
		return retnVal;
	}
	
	private static int RemapInt(int sourceValue, int sourceMin, int sourceMax, int targetMin, int targetMax) {
		long retnVal;
		int sourceRange = sourceMax - sourceMin;
		if(sourceRange == 0) return targetMin;
		retnVal = ((long)(sourceValue - sourceMin) * (long)(targetMax - targetMin) / sourceRange + targetMin);
		return (int)retnVal;
	}
	
	private void ProcessThresholds()
	{
		int max, mid; 
		if (BitSize > 0 && BitSize < 32) {
			max = 1 << BitSize;
			mid = max >> 1;
		} else {
			return;
		}
		// For 16 bits, max is 65536, so signCheck is 32767 and lowTrue is -65536.
		signCheck = mid - 1;
		lowTrue = max * -1;
		dzQuantized = true;
	}
}

class HidRawElement : HidAxisElement {
	
	public override int Value { 
		get {
			// Returns the raw bits with no sign extension or remapping.
			return (int)RawValue;
		}
	}

	public HidRawElement(Rewired.HID.HIDControllerElement.HIDInfo hidInfo) 
		: base(0, hidInfo.usagePage, hidInfo.usage, 0, 0, 0, 0, 0, 0, 0u, 0u, 0, false) {}
}

class HidHatElement : HidElement {
	
	public readonly int LogicalMin;
	public readonly int LogicalMax;
	public readonly int ResetRawValue;
	public readonly int PhysicalMin;
	public readonly int PhysicalMax;
	public readonly int NullValue;
	public readonly uint Units;
	public readonly uint UnitsExponent;
	public readonly int ReportIndex;
	private readonly int wrap;
	public uint RawValue;

	public int Value { 
		get { 
			long rawValue = RawValue;
			// A value outside the logical range, including the rest value, reads as -1, the
			// centred state.
			if(rawValue < LogicalMin || rawValue > LogicalMax) return -1;
			// wrap is the number of raw steps per 45 degrees: for range 0..7, wrap is 1 and raw 3
			// gives 13500.
			int angle = (int)((rawValue - LogicalMin) / wrap * 4500L);
			if(angle >= 36000) angle = 0;
			return angle;
		}
	}
	
	public HidHatElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex)
		: base(reportId, usagePage, usage, dataIndex, bitSize) {
		
		LogicalMin = logicalMin;
		LogicalMax = logicalMax;
		Units = units;
		UnitsExponent = unitsExp; 
		ReportIndex = reportIndex;
		
		// The rest value sits just outside the range so that Value reports -1, and it moves above
		// the range when one below would be negative.
		ResetRawValue = logicalMin - 1;
		if(ResetRawValue < 0) ResetRawValue = logicalMax + 1; // wraparound
		NullValue = -1;

		int total = logicalMax - logicalMin + 1;
		wrap = Rewired.Utils.MathTools.Clamp((total/8),1, int.MaxValue);

		Clear();
	}

	public override void Clear() {
		RawValue = (uint)ResetRawValue;
	}
}

abstract class InputEventBase {

	public uint EventId;
	public float Timestamp;

	/// <summary>
	/// One counter is shared by all subclasses, so ids are sequential across event types.
	/// </summary>
	private static uint eventIdCounter;
	
	public void AssignEventId() {
		uint id;
		// When the counter reaches uint.MaxValue, numbering restarts at 0.
		if(eventIdCounter != uint.MaxValue) {
			id = eventIdCounter++;
		} else {
			id = 0u;
			eventIdCounter = id;
		}
		EventId = id;
	}

	override public string ToString() {
		string log = "";
		log += "eventId: " + EventId + "\n";
		log += "timestamp: " + Timestamp + "\n";
		return log;
	}
}

class ColliderCastHit : InputEventBase {

	public int HitIndex;
	public int HitSpan;
	public IntPtr HitHandle;
	public int HitDepth;

	private HIDControllerCallbackManager.InputCallbackProcessor ProcessCallbackPayload_callback;
	private HIDControllerCallbackManager callbackManager;

	public IntPtr NativeHandle {
		get {
			// With no manager attached, the handle is IntPtr.Zero.
			if (callbackManager == null) return IntPtr.Zero;
			return callbackManager.GetBufferOffset(ProcessCallbackPayload_callback);
		}
	}

	public ColliderCastHit() {}

	/// <summary>
	/// The hit fields are copied before the checks, so they hold the new event even when this
	/// returns false; an id is assigned only on success.
	/// </summary>
	public bool TryBeginCast(ref RawDeviceInputEvent result, HIDControllerCallbackManager manager) {

		HitIndex = result.bufferUsedSize;
		HitSpan = result.stride;
		HitHandle = result.inputBuffer;
		HitDepth = result.index;

		int inputBufferLength = result.index;

		if (inputBufferLength > manager.callbackProcessorCount) {
			return false;
		}

		callbackManager = manager;
		if (!manager.TryGetNextValidBufferOffset(result.tag, inputBufferLength, out ProcessCallbackPayload_callback)) {
			return false;
		}

		AssignEventId();
		return true;
	}

	/// <summary>
	/// Advances the processor in the old manager, then asks the new manager for one at the returned
	/// buffer with the same length. If either manager is null or either step fails, the manager and
	/// the processor are cleared.
	/// </summary>
	public bool TrySwapSource(HIDControllerCallbackManager manager) {

		if (manager != null && callbackManager != null) {

			var oldCallbackManager = callbackManager;
			callbackManager = manager;

			IntPtr buffer;
			if (oldCallbackManager.TryGoToNextBufferOffset(ProcessCallbackPayload_callback, out buffer)
				&& manager.TryGetNextValidBufferOffset(buffer, ProcessCallbackPayload_callback.bufferLength, out ProcessCallbackPayload_callback)) {
				return true;
			}
		}

		callbackManager = null;
		ProcessCallbackPayload_callback = default(HIDControllerCallbackManager.InputCallbackProcessor);
		return false;
	}

	public void Reset() {
		callbackManager = null;
		// Reset uses invalidCallbackProcessor, while a failed swap uses the default value.
		ProcessCallbackPayload_callback = HIDControllerCallbackManager.InputCallbackProcessor.invalidCallbackProcessor;
	}
}
