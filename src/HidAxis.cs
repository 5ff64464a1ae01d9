/*
 * Describes one HID report field by usage, report and data position, and turns an axis's raw
 * report bits into a signed output value. The constructor repairs unusable logical ranges from the
 * bit size, picks a rest value and prepares sign extension. Value then sign-extends RawValue, maps
 * the rest value to NeutralValue and remaps the rest onto OutputMin..OutputMax. Clear resets
 * RawValue to the rest value.
 */
using Rewired.HID;
using Rewired.Utils;

	internal abstract class HidElement {
		public readonly ushort UsagePage;
		public readonly ushort Usage;
		public readonly int DataIndex;
		public readonly int BitSize;
		public readonly byte ReportId;

		public abstract void Clear();

		public HidElement(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize) {
			ReportId = reportId;
			UsagePage = usagePage;
			Usage = usage;
			DataIndex = dataIndex;
			BitSize = bitSize;
		}
	}

	internal class HidAxis : HidElement {
		public readonly bool IsSigned;
		/// <summary>
		/// signedMax, signOffset and hasSignWrap are set only by InitializeSignWrap and let Value
		/// sign-extend a raw field of BitSize bits.
		/// </summary>
		private int signedMax;
		private int signOffset;
		private bool hasSignWrap;
		public readonly int LogicalMin;
		public readonly int LogicalMax;
		public readonly int CenterValue;
		public readonly int OutputMin;
		public readonly int OutputMax;
		public readonly int NeutralValue;
		public readonly uint Units;
		public readonly uint UnitsExponent;
		public readonly int ReportIndex;
		public uint RawValue;

		/// <summary>
		/// Example for an 8-bit axis with logical range -128..127: raw 200 exceeds signedMax 127,
		/// so it becomes -56, and (-56+128)*131070/255-65535 truncates to -28527.
		/// </summary>
		public virtual int Value {
			get {
				int i = (int)RawValue;
				if (IsSigned) {
					if (hasSignWrap && i > signedMax) {
						i += signOffset;
					}
				}
				// Compared after sign extension, so a signed axis at rest (raw 0) yields
				// NeutralValue exactly, with no rounding from Remap.
				if (i == CenterValue) {
					return NeutralValue;
				}
				return (int)Remap((float)i, (float)LogicalMin, (float)LogicalMax, (float)OutputMin, (float)OutputMax);
			}
		}

		public HidAxis(byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize, int logicalMin, int logicalMax, int physicalMin, int physicalMax, uint units, uint unitsExp, int reportIndex, bool isAxisButton)
			: base(reportId, usagePage, usage, dataIndex, bitSize) {
			LogicalMin = logicalMin;
			LogicalMax = logicalMax;
			Units = units;
			UnitsExponent = unitsExp;
			ReportIndex = reportIndex;
			// Either bound below zero marks the field as two's-complement data.
			IsSigned = (logicalMin<0|logicalMax<0);
			// A reversed range, or one spanning fewer than three values, is replaced by the full
			// range the bit size allows, or by 16-bit bounds when the bit size is 1 or at least
			// 32.
			if (logicalMin > logicalMax || logicalMax - logicalMin < 2) {
				// A range running from 0 down to a negative maximum in both logical and physical
				// terms is read as unsigned rather than signed.
				if (logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0) {
					IsSigned = false;
				}
				if (bitSize > 1 && bitSize < 32) {
					// For bitSize 8, i is 256, so an unsigned field gets 0..255 with center 128,
					// and a signed field gets -128..127.
					int i = 1 << bitSize;
					if (IsSigned) {
						CenterValue = 0;
						LogicalMin = (i >> 1) * -1;
						LogicalMax = (i >> 1) - 1;
					} else {
						CenterValue = i >> 1;
						LogicalMin = 0;
						LogicalMax = i - 1;
					}
				} else if (IsSigned) {
					CenterValue = 0;
					LogicalMin = -32768;
					LogicalMax = 32767;
				} else {
					CenterValue = 32768;
					LogicalMin = 0;
					LogicalMax = 65535;
				}
			} else {
				// For a valid range 0..255 this gives center 127, so raw 127 reads as 0 and raw
				// 255 reads as 65535.
				CenterValue = LogicalMin + (LogicalMax - LogicalMin) / 2;
			}
			NeutralValue = 0;
			OutputMin = -65535;
			OutputMax = 65535;
			if (IsSigned) {
				InitializeSignWrap();
				// Replaces any center set above: a signed axis rests at the sign-extended value 0.
				CenterValue = 0;
			}
			// Button-like axes rest at 0 and map 0..LogicalMax onto 0..65535, so they never go
			// negative.
			if (isAxisButton) {
				LogicalMin = 0;
				CenterValue = 0;
				OutputMin = 0;
			}
			Clear();
		}

		public override void Clear() {
			RawValue = (uint)CenterValue;
		}

		/// <summary>
		/// A near-zero input range returns outMin instead of dividing by it.
		/// </summary>
		private static float Remap(float value, float inMin, float inMax, float outMin, float outMax) {
			float inRange = inMax - inMin;
			if (Rewired.Utils.MathTools.Approximately(inRange, 0f)) {
				return outMin;
			}
			float outRange = outMax - outMin;
			return (value - inMin) * outRange / inRange + outMin;
		}

		private static int Remap(int value, int inMin, int inMax, int outMin, int outMax) {
			int inRange = inMax - inMin;
			if (inRange == 0) {
				return outMin;
			}
			int outRange = outMax - outMin;
			return (int)((long)(value - inMin) * (long)outRange / inRange + outMin);
		}

		/// <summary>
		/// Fields of 32 bits or more, or of no size, get no sign extension. For BitSize 8, values
		/// above 127 have 256 subtracted.
		/// </summary>
		private void InitializeSignWrap() {
			if (BitSize <= 0) {
				return;
			}
			if (BitSize >= 32) {
				return;
			}
			int range = 1 << BitSize;
			signedMax = (range >> 1) - 1;
			signOffset = range * -1;
			hasSignWrap = true;
		}
	}
