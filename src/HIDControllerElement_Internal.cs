/*
 * Decodes raw HID report fields into controller values. An axis element sign-extends its raw
 * number when the logical range is signed, then maps it from the logical range onto -65535..65535,
 * or 0..65535 for axis buttons, and returns exactly 0 at the neutral value. An info element
 * returns its raw number unchanged. A hat element turns a position index into hundredths of a
 * degree in steps of 4500, or -1 when centered. Each constructor settles ranges and the neutral
 * value, then calls Clear so RawValue starts at that neutral value; callers write RawValue and
 * read Value.
 */
using Rewired.HID;
using Rewired.Utils;

#pragma warning disable 1591

#region HIDControllerElement

    internal class HidAxisElement : HidElement {

        public readonly bool IsSigned;
        private int signThreshold; // raw values above this are negative once sign-extended
        private int signOffset; // added to raw values above signThreshold to sign-extend them
        /// <summary>
        /// Set only by bitSigned, so sign extension is skipped when BitSize is outside 1..31.
        /// </summary>
        private bool convertSign;
        public readonly int LogicalMin;
        public readonly int LogicalMax;
        public readonly int NeutralValue;
        public readonly int PhysicalMin;
        public readonly int PhysicalMax;
        public readonly int NeutralResult;
        public readonly uint Units;
        public readonly uint UnitsExponent;
        public readonly int ReportIndex;
        public uint RawValue;

        public virtual int Value {
            get {
                int value = (int)RawValue;
                // Example for an 8-bit signed field: threshold 127 and offset -256, so raw 200
                // becomes -56 while raw 100 stays 100.
                if(IsSigned && convertSign && value > signThreshold) value += signOffset;
                if(value == NeutralValue) return NeutralResult;
                // Example for an unsigned 0..255 axis: raw 255 maps to 255*131070/255-65535 =
                // 65535 and raw 0 maps to -65535. The neutral raw value 127 would map to about
                // -257, so the check above forces it to exactly 0.
                return (int)RangeConvFloat((float)value, (float)LogicalMin, (float)LogicalMax, (float)PhysicalMin, (float)PhysicalMax);
            }
        }

        public HidAxisElement(
            byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize,
            int logicalMin, int logicalMax,
            int physicalMin, int physicalMax,
            uint units, uint unitsExp,
            int reportIndex,
            bool isAxisButton)
            : base(reportId, usagePage, usage, dataIndex, bitSize) {

            this.LogicalMin = logicalMin;
            this.LogicalMax = logicalMax;
            this.Units = units;
            this.UnitsExponent = unitsExp;
            this.ReportIndex = reportIndex;
            // A negative value at either bound marks the axis signed, which also picks the signed
            // branch of the bit-size fallback below.
            IsSigned = logicalMin < 0 || logicalMax < 0;

            // A range needs at least two steps to have a centre, and the neutral value is its
            // midpoint, e.g. 0..255 gives 127.
            if(logicalMin <= logicalMax && logicalMax - logicalMin >= 2) {
                NeutralValue = LogicalMin + (LogicalMax - LogicalMin) / 2;
            }
            else {
                // The logical range was not usable, so derive it from the bit size
                if(logicalMin == 0 && logicalMax < 0 && physicalMin == 0 && physicalMax < 0) {
                    // A 0 minimum with a negative maximum, in both the logical and the physical
                    // range, is treated as unsigned.
                    IsSigned = false;
                }

                // Sizes 2..31 give the full range for that width: 10 bits unsigned gives 0..1023
                // with neutral 512, and signed gives -512..511. Other sizes fall back to 16-bit
                // ranges.
                if(bitSize > 1 && bitSize < 32) {
                    int bitScale = 1 << bitSize;
                    if(IsSigned) {
                        NeutralValue = 0;
                        this.LogicalMin = -(bitScale >> 1);
                        this.LogicalMax = (bitScale >> 1) - 1;
                    }
                    else {
                        NeutralValue = bitScale >> 1;
                        this.LogicalMin = 0;
                        this.LogicalMax = bitScale - 1;
                    }
                }
                else if(IsSigned) {
                    NeutralValue = 0;
                    this.LogicalMin = -32768;
                    this.LogicalMax = 32767;
                }
                else {
                    NeutralValue = 32768;
                    this.LogicalMin = 0;
                    this.LogicalMax = 65535;
                }
            }

            NeutralResult = 0;
            // The physical range passed in is not stored, so output spans -65535..65535 before the
            // axis-button adjustment.
            this.PhysicalMin = -65535;
            this.PhysicalMax = 65535;

            if(IsSigned) {
                // bitSigned reads BitSize from the base constructor, so sign extension matches the
                // field width.
                bitSigned();
                // Replaces any neutral set above: a signed axis rests at the sign-extended value 0.
                NeutralValue = 0;
            }

            // If the element is treated like axis buttons, the lower bound and the neutral value are 0
            if(isAxisButton) {
                // With both minimums at 0, Value maps 0..LogicalMax onto 0..65535, and a raw 0
                // reads as 0.
                this.LogicalMin = 0;
                NeutralValue = 0;
                this.PhysicalMin = 0;
            }

            // This runs after the neutral value is final, so a fresh element reads NeutralResult.
            Clear();
        }

        public override void Clear() {
            this.RawValue = (uint)NeutralValue;
        }

        // Converts values from [inMin .. inMax] to [outMin .. outMax]
        private static float RangeConvFloat(float value, float inMin, float inMax, float outMin, float outMax) {
            float c = inMax - inMin;
            // A zero-width input range returns outMin instead of dividing by zero.
            if(Rewired.Utils.MathTools.Approximately(c, 0f)) return outMin;
            return (((value - inMin) * (outMax - outMin)) / c) + outMin;
        }

        // Converts values from [inMin .. inMax] to [outMin .. outMax]
        private static int RangeConvInt(int value, int inMin, int inMax, int outMin, int outMax) {
            int c = inMax - inMin;
            if(c == 0) return outMin;
            int d = outMax - outMin;
            // The product is computed in long, so wide spans such as 65535*131070 do not overflow
            // int; a zero span returns outMin.
            return (int)((((long)(value - inMin) * (long)d) / c) + outMin);
        }

        // Prepares sign extension of raw values based on the bit size
        private void bitSigned() {
            if(BitSize <= 0 || BitSize >= 32) return;
            int bitScale = 1 << BitSize;
            // Example for 12 bits: bitScale 4096, threshold 2047 and offset -4096, so raw 4095
            // reads as -1.
            signThreshold = (bitScale >> 1) - 1;
            signOffset = -bitScale;
            convertSign = true;
        }
    }

    internal class HidInfoElement : HidAxisElement {

        public override int Value {
            get {
                // No sign handling or scaling is done: the stored raw number is the value.
                return (int)this.RawValue;
            }
        }

        /// <summary>
        /// These all-zero arguments send the base constructor into its 16-bit unsigned fallback, so
        /// RawValue starts at 32768.
        /// </summary>
        public HidInfoElement(Rewired.HID.HIDControllerElement.HIDInfo hidInfo)
            : base(0, hidInfo.usagePage, hidInfo.usage, 0, 0, 0, 0, 0, 0, 0, 0, 0, false) { }
    }

    internal class HidHatElement : HidElement {

        public readonly int LogicalMin;
        public readonly int LogicalMax;
        public readonly int NeutralValue;
        public readonly int PhysicalMin;
        public readonly int PhysicalMax;
        public readonly int NeutralResult;
        public readonly uint Units;
        public readonly uint UnitsExponent;
        public readonly int ReportIndex;
        /// <summary>
        /// Divisor that turns the distance from LogicalMin into a direction step. It is range/8,
        /// clamped to at least 1.
        /// </summary>
        private readonly int bitMask;
        public uint RawValue;

        public int Value {
            get {
                if(RawValue < LogicalMin || RawValue > LogicalMax) return -1;
                // Example for logical 0..7: bitMask 1, so raw 3 gives 13500. For 0..15: bitMask 2,
                // so raw 5 gives (5/2)*4500 = 9000 because the division is on integers.
                int val = (int)((((long)RawValue - LogicalMin) / bitMask) * 4500L);
                // A step of 8 or more would be 360 degrees or more, so it wraps to 0.
                if(val >= 36000) val = 0;
                return val;
            }
        }

        public HidHatElement(
            byte reportId, ushort usagePage, ushort usage, int dataIndex, int bitSize,
            int logicalMin, int logicalMax,
            int physicalMin, int physicalMax,
            uint units, uint unitsExp,
            int reportIndex)
            : base(reportId, usagePage, usage, dataIndex, bitSize) {
            // Initialize values
            this.LogicalMin = logicalMin;
            this.LogicalMax = logicalMax;
            this.Units = units;
            this.UnitsExponent = unitsExp;
            this.ReportIndex = reportIndex;

            // Start outside the logical range so the hat reads as centered
            this.NeutralValue = logicalMin - 1;
            // Example for logical 0..7: min-1 is -1, so neutral becomes 8. Either way Value finds
            // it out of range and returns -1.
            if(NeutralValue < 0) this.NeutralValue = logicalMax + 1;
            this.NeutralResult = -1;

            int range = logicalMax - logicalMin + 1;

            // Can't divide by 0
            this.bitMask = MathTools.Clamp(range / 8, 1, int.MaxValue);

            Clear();
        }

        public override void Clear() {
            this.RawValue = (uint)NeutralValue;
        }
    }
#endregion
