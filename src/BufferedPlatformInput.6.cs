/*
 * Turns device reports into changes: DeltaEncoder subtracts a stored baseline report from the
 * current report field by field and marks which buttons differ. AxisTracker.Decode runs that
 * encoder, rescales each axis difference from its configured range onto -65535..65535, and writes
 * the results into its axis state. The baseline advances only when a change is detected, so each
 * delta is measured against the last report that changed, and the encoder's Timestamp records that
 * moment. When nothing changes for axisTimeout past that moment, Decode calls a method on the axis
 * state instead of writing values.
 */
using Rewired;
using Rewired.Utils;

internal partial class BufferedPlatformInput : PlatformInputManager, IToggleable
{
	private partial class AxisTracker
	{
		public void Decode(float currentTime)
		{
			// This must run first, because HasChanges, Delta and Timestamp describe the latest
			// ComputeDelta call.
			this.deltaSource.ComputeDelta(currentTime);
			if (!this.deltaSource.HasChanges)
			{
				// Timestamp moves only on a change, so once the quiet gap reaches axisTimeout the
				// call repeats on every later quiet Decode. For example, a last change at 2.0 with
				// a timeout of 0.5 triggers at 2.5 and on each call after that.
				if (currentTime >= this.deltaSource.Timestamp + this.axisTimeout)
				{
					this.axisState.jihifTOWKYtcACSOJOKIefBtuzS();
				}
				return;
			}
			// Delta holds numeric differences for axes but only changed flags for buttons, which
			// is why the button loop below reads Source instead.
			DeviceReport delta = this.deltaSource.Delta;
			DeviceReport source = this.deltaSource.Source;
			this.axisState.hcyoVQElGSjBcHjZUXsGAcFjWHBR = this.Dequantize(delta.hcyoVQElGSjBcHjZUXsGAcFjWHBR);
			this.axisState.LagEnPjUikEXLoHzCYOPlbMbKfe = this.Dequantize(delta.LagEnPjUikEXLoHzCYOPlbMbKfe);
			this.axisState.Axis23 = this.Dequantize(delta.Axis23);
			this.axisState.Axis12 = this.Dequantize(delta.Axis12);
			this.axisState.Axis13 = this.Dequantize(delta.Axis13);
			this.axisState.Axis14 = this.Dequantize(delta.Axis14);
			// These loops take their lengths from the axis state's arrays, so the matching delta
			// arrays must be at least as long.
			for (int i = 0; i < this.axisState.AxisPair2.Length; i++)
			{
				this.axisState.AxisPair2[i] = this.Dequantize(delta.AxisPair2[i]);
			}
			for (int j = 0; j < this.axisState.Povs.Length; j++)
			{
				this.axisState.Povs[j] = this.Dequantize(delta.Povs[j]);
			}
			for (int m = 0; m < this.axisState.Buttons.Length; m++)
			{
				// This copies the current pressed state and not the change flag.
				this.axisState.Buttons[m] = source.Buttons[m];
			}
			this.axisState.Axis18 = this.Dequantize(delta.Axis18);
			this.axisState.Axis19 = this.Dequantize(delta.Axis19);
			this.axisState.Axis20 = this.Dequantize(delta.Axis20);
			this.axisState.Axis6 = this.Dequantize(delta.Axis6);
			this.axisState.Axis7 = this.Dequantize(delta.Axis7);
			this.axisState.Axis8 = this.Dequantize(delta.Axis8);
			for (int l = 0; l < this.axisState.AxisPair3.Length; l++)
			{
				this.axisState.AxisPair3[l] = this.Dequantize(delta.AxisPair3[l]);
			}
			this.axisState.Axis0 = this.Dequantize(delta.Axis0);
			this.axisState.Axis1 = this.Dequantize(delta.Axis1);
			this.axisState.Axis2 = this.Dequantize(delta.Axis2);
			this.axisState.Axis3 = this.Dequantize(delta.Axis3);
			this.axisState.Axis4 = this.Dequantize(delta.Axis4);
			this.axisState.Axis5 = this.Dequantize(delta.Axis5);
			for (int k = 0; k < this.axisState.AxisPair0.Length; k++)
			{
				this.axisState.AxisPair0[k] = this.Dequantize(delta.AxisPair0[k]);
			}
			this.axisState.Axis9 = this.Dequantize(delta.Axis9);
			this.axisState.Axis10 = this.Dequantize(delta.Axis10);
			this.axisState.Axis11 = this.Dequantize(delta.Axis11);
			this.axisState.Axis15 = this.Dequantize(delta.Axis15);
			this.axisState.Axis16 = this.Dequantize(delta.Axis16);
			this.axisState.Axis17 = this.Dequantize(delta.Axis17);
			for (int n = 0; n < this.axisState.AxisPair1.Length; n++)
			{
				this.axisState.AxisPair1[n] = this.Dequantize(delta.AxisPair1[n]);
			}
		}

		/// <summary>
		/// Copies the axis values, the encoder contents, the range and the timeout, so this tracker
		/// continues from the same baseline and timing as other.
		/// </summary>
		public void CopyFrom(BufferedPlatformInput.AxisTracker other)
		{
			this.axisState.CopyFrom(other.axisState);
			this.deltaSource.CopyFrom(other.deltaSource);
			this.axisMin = other.axisMin;
			this.axisMax = other.axisMax;
			this.axisZero = other.axisZero;
			this.axisTimeout = other.axisTimeout;
		}

		/// <summary>
		/// Every axis value that Decode writes passes through here, so changing axisMin or axisMax
		/// rescales all of them.
		/// </summary>
		private int Dequantize(int value)
		{
			return MathTools.ValueInNewRange(value, this.axisMin, this.axisMax, -65535, 65535);
		}
	}

	private partial class DeltaEncoder
	{
		/// <summary>
		/// Time passed to the most recent ComputeDelta call, set whether or not anything changed.
		/// </summary>
		private float computedAt;

		/// <summary>
		/// Report being watched, given at construction and exposed through Source.
		/// </summary>
		private DeviceReport current;

		/// <summary>
		/// Snapshot of current taken at the last detected change, which deltas are measured
		/// against. It starts as a new report.
		/// </summary>
		private DeviceReport baseline;

		/// <summary>
		/// Holds current minus baseline for each numeric field. For each button it is true where
		/// the state differs from the baseline.
		/// </summary>
		private DeviceReport deltaState;

		/// <summary>
		/// Result of HasChanged after the latest ComputeDelta.
		/// </summary>
		private bool hasChanges;

		/// <summary>
		/// The currentTime of the latest ComputeDelta that found changes.
		/// </summary>
		private float snapshotTime;

		public DeviceReport Source
		{
			get
			{
				return this.current;
			}
		}

		public DeviceReport Delta
		{
			get
			{
				return this.deltaState;
			}
		}

		public bool HasChanges
		{
			get
			{
				return this.hasChanges;
			}
		}

		public float Timestamp
		{
			get
			{
				return this.snapshotTime;
			}
		}

		public DeltaEncoder(DeviceReport sourceState)
		{
			this.current = sourceState;
			this.baseline = new DeviceReport();
			this.deltaState = new DeviceReport();
		}

		/// <summary>
		/// For example, with baseline Axis0 at 100 and current at 120, the delta is 20. If that
		/// counts as a change, the baseline becomes 120, so an unchanged next call yields a delta
		/// of 0.
		/// </summary>
		public void ComputeDelta(float currentTime)
		{
			this.computedAt = currentTime;
			this.deltaState.hcyoVQElGSjBcHjZUXsGAcFjWHBR = this.current.hcyoVQElGSjBcHjZUXsGAcFjWHBR - this.baseline.hcyoVQElGSjBcHjZUXsGAcFjWHBR;
			this.deltaState.LagEnPjUikEXLoHzCYOPlbMbKfe = this.current.LagEnPjUikEXLoHzCYOPlbMbKfe - this.baseline.LagEnPjUikEXLoHzCYOPlbMbKfe;
			this.deltaState.Axis23 = this.current.Axis23 - this.baseline.Axis23;
			this.deltaState.Axis12 = this.current.Axis12 - this.baseline.Axis12;
			this.deltaState.Axis13 = this.current.Axis13 - this.baseline.Axis13;
			this.deltaState.Axis14 = this.current.Axis14 - this.baseline.Axis14;
			// The loops use current's array lengths, so the baseline and deltaState arrays must be
			// at least that long.
			for (int i = 0; i < this.current.AxisPair2.Length; i++)
			{
				this.deltaState.AxisPair2[i] = this.current.AxisPair2[i] - this.baseline.AxisPair2[i];
			}
			for (int j = 0; j < this.current.Povs.Length; j++)
			{
				this.deltaState.Povs[j] = this.current.Povs[j] - this.baseline.Povs[j];
			}
			for (int m = 0; m < this.current.Buttons.Length; m++)
			{
				this.deltaState.Buttons[m] = (this.current.Buttons[m] != this.baseline.Buttons[m]);
			}
			this.deltaState.Axis18 = this.current.Axis18 - this.baseline.Axis18;
			this.deltaState.Axis19 = this.current.Axis19 - this.baseline.Axis19;
			this.deltaState.Axis20 = this.current.Axis20 - this.baseline.Axis20;
			this.deltaState.Axis6 = this.current.Axis6 - this.baseline.Axis6;
			this.deltaState.Axis7 = this.current.Axis7 - this.baseline.Axis7;
			this.deltaState.Axis8 = this.current.Axis8 - this.baseline.Axis8;
			for (int l = 0; l < this.current.AxisPair3.Length; l++)
			{
				this.deltaState.AxisPair3[l] = this.current.AxisPair3[l] - this.baseline.AxisPair3[l];
			}
			this.deltaState.Axis0 = this.current.Axis0 - this.baseline.Axis0;
			this.deltaState.Axis1 = this.current.Axis1 - this.baseline.Axis1;
			this.deltaState.Axis2 = this.current.Axis2 - this.baseline.Axis2;
			this.deltaState.Axis3 = this.current.Axis3 - this.baseline.Axis3;
			this.deltaState.Axis4 = this.current.Axis4 - this.baseline.Axis4;
			this.deltaState.Axis5 = this.current.Axis5 - this.baseline.Axis5;
			for (int k = 0; k < this.current.AxisPair0.Length; k++)
			{
				this.deltaState.AxisPair0[k] = this.current.AxisPair0[k] - this.baseline.AxisPair0[k];
			}
			this.deltaState.Axis9 = this.current.Axis9 - this.baseline.Axis9;
			this.deltaState.Axis10 = this.current.Axis10 - this.baseline.Axis10;
			this.deltaState.Axis11 = this.current.Axis11 - this.baseline.Axis11;
			this.deltaState.Axis15 = this.current.Axis15 - this.baseline.Axis15;
			this.deltaState.Axis16 = this.current.Axis16 - this.baseline.Axis16;
			this.deltaState.Axis17 = this.current.Axis17 - this.baseline.Axis17;
			for (int n = 0; n < this.current.AxisPair1.Length; n++)
			{
				this.deltaState.AxisPair1[n] = this.current.AxisPair1[n] - this.baseline.AxisPair1[n];
			}
			// The baseline is left alone when HasChanged reports nothing, so small steps it does
			// not count keep adding up into later deltas until one does.
			this.hasChanges = this.HasChanged();
			if (this.hasChanges)
			{
				this.snapshotTime = currentTime;
				this.baseline.CopyFrom(this.current);
			}
		}
	}
}
