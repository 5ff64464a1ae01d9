using Rewired;
using Rewired.Utils;

internal partial class BufferedPlatformInput : PlatformInputManager, IToggleable
{
	private partial class AxisTracker
	{
		public void Decode(float currentTime)
		{
			// The delta must be rebuilt before HasChanges, Delta and Source are read, because all
			// three reflect the last ComputeDelta call.
			this.deltaSource.ComputeDelta(currentTime);
			if (!this.deltaSource.HasChanges)
			{
				// The timeout is measured from the last change. For example, with a Timestamp of
				// 2.0 and an axisTimeout of 0.5, the state is cleared on the first call at 2.5 or
				// later that sees no change. Once cleared, it is cleared again on every later idle
				// call.
				if (currentTime >= this.deltaSource.Timestamp + this.axisTimeout)
				{
					this.axisState.jihifTOWKYtcACSOJOKIefBtuzS();
				}
				// When nothing changed, the fields written below keep their earlier values until
				// the timeout clears them.
				return;
			}
			// Every int field and array entry below is rescaled from the delta, not from the raw
			// source. The values written are changes since the baseline, mapped into the output
			// range.
			DeviceReport delta = this.deltaSource.Delta;
			DeviceReport source = this.deltaSource.Source;
			this.axisState.hcyoVQElGSjBcHjZUXsGAcFjWHBR = this.Dequantize(delta.hcyoVQElGSjBcHjZUXsGAcFjWHBR);
			this.axisState.LagEnPjUikEXLoHzCYOPlbMbKfe = this.Dequantize(delta.LagEnPjUikEXLoHzCYOPlbMbKfe);
			this.axisState.BqofUZFfLkrJjHdUlbMxQZncxDGN = this.Dequantize(delta.BqofUZFfLkrJjHdUlbMxQZncxDGN);
			this.axisState.MkrnCHfAwOHqqoYTelkSQJSrHUG = this.Dequantize(delta.MkrnCHfAwOHqqoYTelkSQJSrHUG);
			this.axisState.LDewlIUOWJhgJnsfpQdSlLbYoAl = this.Dequantize(delta.LDewlIUOWJhgJnsfpQdSlLbYoAl);
			this.axisState.AsbzCPLvfQSGrpwCRRHvhjApPxG = this.Dequantize(delta.AsbzCPLvfQSGrpwCRRHvhjApPxG);
			// The loops below run over axisState's array lengths but index into the delta's
			// arrays, so each delta array must be at least as long as its axisState counterpart.
			for (int i = 0; i < this.axisState.uCrjmTZLSPVgqroYOQoWalVtCoP.Length; i++)
			{
				this.axisState.uCrjmTZLSPVgqroYOQoWalVtCoP[i] = this.Dequantize(delta.uCrjmTZLSPVgqroYOQoWalVtCoP[i]);
			}
			for (int j = 0; j < this.axisState.yKkzMfMilhexPgrntYcKFmvNvyr.Length; j++)
			{
				this.axisState.yKkzMfMilhexPgrntYcKFmvNvyr[j] = this.Dequantize(delta.yKkzMfMilhexPgrntYcKFmvNvyr[j]);
			}
			for (int m = 0; m < this.axisState.QmPIQGJgfJlUZBUEGYZLKrTsRnd.Length; m++)
			{
				// These entries are copied from Source, not from the delta. The delta holds only
				// change flags for them, so the current values are taken as they are.
				this.axisState.QmPIQGJgfJlUZBUEGYZLKrTsRnd[m] = source.QmPIQGJgfJlUZBUEGYZLKrTsRnd[m];
			}
			this.axisState.ekaKjbjsrlsMArvFrLdoVxmfjNH = this.Dequantize(delta.ekaKjbjsrlsMArvFrLdoVxmfjNH);
			this.axisState.liIlEhfUokxFdEQfJppsCjFBuBx = this.Dequantize(delta.liIlEhfUokxFdEQfJppsCjFBuBx);
			this.axisState.SdJEFCqFjqvTSQDnQwXimcisHJE = this.Dequantize(delta.SdJEFCqFjqvTSQDnQwXimcisHJE);
			this.axisState.cWXLSlGDoTSelWPjnwYaYBeAQvv = this.Dequantize(delta.cWXLSlGDoTSelWPjnwYaYBeAQvv);
			this.axisState.OwjaRHuTQtuCPdRHRaJqekxPCZO = this.Dequantize(delta.OwjaRHuTQtuCPdRHRaJqekxPCZO);
			this.axisState.lEVpOKFpHuZCDpnjthRqedIIMEZj = this.Dequantize(delta.lEVpOKFpHuZCDpnjthRqedIIMEZj);
			for (int l = 0; l < this.axisState.VPzdSvdCbcoivZUTyllvZRJzPaxj.Length; l++)
			{
				this.axisState.VPzdSvdCbcoivZUTyllvZRJzPaxj[l] = this.Dequantize(delta.VPzdSvdCbcoivZUTyllvZRJzPaxj[l]);
			}
			this.axisState.IaUbrfidflbfWGEsGltNsUOrxtKK = this.Dequantize(delta.IaUbrfidflbfWGEsGltNsUOrxtKK);
			this.axisState.sHVjKrthvsQRotqiUIsSqXIOAjE = this.Dequantize(delta.sHVjKrthvsQRotqiUIsSqXIOAjE);
			this.axisState.VuBdnlKWTbZUAcAgLpHCitQsKUM = this.Dequantize(delta.VuBdnlKWTbZUAcAgLpHCitQsKUM);
			this.axisState.KJFTYHZsYBLDAUtObKMfAEYhNkE = this.Dequantize(delta.KJFTYHZsYBLDAUtObKMfAEYhNkE);
			this.axisState.muDLMsIcLZEBnOpxmHSVlsxuPI = this.Dequantize(delta.muDLMsIcLZEBnOpxmHSVlsxuPI);
			this.axisState.RifYVoSbPRqxtrFdcqsLlUMfcxg = this.Dequantize(delta.RifYVoSbPRqxtrFdcqsLlUMfcxg);
			for (int k = 0; k < this.axisState.HCYCIXaafPAzagbEJLRtXlIQphuo.Length; k++)
			{
				this.axisState.HCYCIXaafPAzagbEJLRtXlIQphuo[k] = this.Dequantize(delta.HCYCIXaafPAzagbEJLRtXlIQphuo[k]);
			}
			this.axisState.BiSYXnNOkSHmbucWFzpHmndRMhG = this.Dequantize(delta.BiSYXnNOkSHmbucWFzpHmndRMhG);
			this.axisState.RmzQYXGnrZlBbjpJHgyKFrDajTc = this.Dequantize(delta.RmzQYXGnrZlBbjpJHgyKFrDajTc);
			this.axisState.SrCYBgxDoYLhONXbvTISYSSwIKR = this.Dequantize(delta.SrCYBgxDoYLhONXbvTISYSSwIKR);
			this.axisState.RzfoBrrZTiYAfdkyMAmKooOAGHW = this.Dequantize(delta.RzfoBrrZTiYAfdkyMAmKooOAGHW);
			this.axisState.DAMZQHZExrGbTqASDlyInMhXhpS = this.Dequantize(delta.DAMZQHZExrGbTqASDlyInMhXhpS);
			this.axisState.cOEdkQbrgdUbsgBCRqAREphYMDTh = this.Dequantize(delta.cOEdkQbrgdUbsgBCRqAREphYMDTh);
			for (int n = 0; n < this.axisState.JPTbnsofiBuKnfHGDbadnjbhCiC.Length; n++)
			{
				this.axisState.JPTbnsofiBuKnfHGDbadnjbhCiC[n] = this.Dequantize(delta.JPTbnsofiBuKnfHGDbadnjbhCiC[n]);
			}
		}

		/// <summary>
		/// This copies the state, the delta source and the range and timeout settings, so the copy
		/// decodes and times out the same way as other.
		/// </summary>
		public void CopyFrom(BufferedPlatformInput.AxisTracker other)
		{
			this.axisState.TcaSmLvHIBIJrcYdGyrIriHwtqNk(other.axisState);
			this.deltaSource.CopyFrom(other.deltaSource);
			this.axisMin = other.axisMin;
			this.axisMax = other.axisMax;
			this.axisZero = other.axisZero;
			this.axisTimeout = other.axisTimeout;
		}

		/// <summary>
		/// This maps a value from the range axisMin..axisMax onto -65535..65535 through
		/// MathTools.ValueInNewRange. For example, with a range of -100..100, the value 50 maps to
		/// about 32767.
		/// </summary>
		private int Dequantize(int value)
		{
			return MathTools.ValueInNewRange(value, this.axisMin, this.axisMax, -65535, 65535);
		}
	}

	private partial class DeltaEncoder
	{
		private float computedAt;

		private DeviceReport current;

		private DeviceReport baseline;

		private DeviceReport deltaState;

		private bool hasChanges;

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

		/// <summary>
		/// The source report is held as given, so ComputeDelta reads whatever it holds at call
		/// time. The baseline starts as a new DeviceReport, so the first delta is taken against it.
		/// </summary>
		public DeltaEncoder(DeviceReport sourceState)
		{
			this.current = sourceState;
			this.baseline = new DeviceReport();
			this.deltaState = new DeviceReport();
		}

		public void ComputeDelta(float currentTime)
		{
			// computedAt is stamped on every call, while snapshotTime is stamped only on calls
			// that find a change.
			this.computedAt = currentTime;
			this.deltaState.hcyoVQElGSjBcHjZUXsGAcFjWHBR = this.current.hcyoVQElGSjBcHjZUXsGAcFjWHBR - this.baseline.hcyoVQElGSjBcHjZUXsGAcFjWHBR;
			this.deltaState.LagEnPjUikEXLoHzCYOPlbMbKfe = this.current.LagEnPjUikEXLoHzCYOPlbMbKfe - this.baseline.LagEnPjUikEXLoHzCYOPlbMbKfe;
			this.deltaState.BqofUZFfLkrJjHdUlbMxQZncxDGN = this.current.BqofUZFfLkrJjHdUlbMxQZncxDGN - this.baseline.BqofUZFfLkrJjHdUlbMxQZncxDGN;
			this.deltaState.MkrnCHfAwOHqqoYTelkSQJSrHUG = this.current.MkrnCHfAwOHqqoYTelkSQJSrHUG - this.baseline.MkrnCHfAwOHqqoYTelkSQJSrHUG;
			this.deltaState.LDewlIUOWJhgJnsfpQdSlLbYoAl = this.current.LDewlIUOWJhgJnsfpQdSlLbYoAl - this.baseline.LDewlIUOWJhgJnsfpQdSlLbYoAl;
			this.deltaState.AsbzCPLvfQSGrpwCRRHvhjApPxG = this.current.AsbzCPLvfQSGrpwCRRHvhjApPxG - this.baseline.AsbzCPLvfQSGrpwCRRHvhjApPxG;
			// These loops run over the current report's array lengths, so the baseline and delta
			// arrays must be at least that long.
			for (int i = 0; i < this.current.uCrjmTZLSPVgqroYOQoWalVtCoP.Length; i++)
			{
				this.deltaState.uCrjmTZLSPVgqroYOQoWalVtCoP[i] = this.current.uCrjmTZLSPVgqroYOQoWalVtCoP[i] - this.baseline.uCrjmTZLSPVgqroYOQoWalVtCoP[i];
			}
			for (int j = 0; j < this.current.yKkzMfMilhexPgrntYcKFmvNvyr.Length; j++)
			{
				this.deltaState.yKkzMfMilhexPgrntYcKFmvNvyr[j] = this.current.yKkzMfMilhexPgrntYcKFmvNvyr[j] - this.baseline.yKkzMfMilhexPgrntYcKFmvNvyr[j];
			}
			for (int m = 0; m < this.current.QmPIQGJgfJlUZBUEGYZLKrTsRnd.Length; m++)
			{
				// The entries of this array are compared for inequality rather than subtracted, so
				// the delta holds true wherever an entry differs from the baseline.
				this.deltaState.QmPIQGJgfJlUZBUEGYZLKrTsRnd[m] = (this.current.QmPIQGJgfJlUZBUEGYZLKrTsRnd[m] != this.baseline.QmPIQGJgfJlUZBUEGYZLKrTsRnd[m]);
			}
			this.deltaState.ekaKjbjsrlsMArvFrLdoVxmfjNH = this.current.ekaKjbjsrlsMArvFrLdoVxmfjNH - this.baseline.ekaKjbjsrlsMArvFrLdoVxmfjNH;
			this.deltaState.liIlEhfUokxFdEQfJppsCjFBuBx = this.current.liIlEhfUokxFdEQfJppsCjFBuBx - this.baseline.liIlEhfUokxFdEQfJppsCjFBuBx;
			this.deltaState.SdJEFCqFjqvTSQDnQwXimcisHJE = this.current.SdJEFCqFjqvTSQDnQwXimcisHJE - this.baseline.SdJEFCqFjqvTSQDnQwXimcisHJE;
			this.deltaState.cWXLSlGDoTSelWPjnwYaYBeAQvv = this.current.cWXLSlGDoTSelWPjnwYaYBeAQvv - this.baseline.cWXLSlGDoTSelWPjnwYaYBeAQvv;
			this.deltaState.OwjaRHuTQtuCPdRHRaJqekxPCZO = this.current.OwjaRHuTQtuCPdRHRaJqekxPCZO - this.baseline.OwjaRHuTQtuCPdRHRaJqekxPCZO;
			this.deltaState.lEVpOKFpHuZCDpnjthRqedIIMEZj = this.current.lEVpOKFpHuZCDpnjthRqedIIMEZj - this.baseline.lEVpOKFpHuZCDpnjthRqedIIMEZj;
			for (int l = 0; l < this.current.VPzdSvdCbcoivZUTyllvZRJzPaxj.Length; l++)
			{
				this.deltaState.VPzdSvdCbcoivZUTyllvZRJzPaxj[l] = this.current.VPzdSvdCbcoivZUTyllvZRJzPaxj[l] - this.baseline.VPzdSvdCbcoivZUTyllvZRJzPaxj[l];
			}
			this.deltaState.IaUbrfidflbfWGEsGltNsUOrxtKK = this.current.IaUbrfidflbfWGEsGltNsUOrxtKK - this.baseline.IaUbrfidflbfWGEsGltNsUOrxtKK;
			this.deltaState.sHVjKrthvsQRotqiUIsSqXIOAjE = this.current.sHVjKrthvsQRotqiUIsSqXIOAjE - this.baseline.sHVjKrthvsQRotqiUIsSqXIOAjE;
			this.deltaState.VuBdnlKWTbZUAcAgLpHCitQsKUM = this.current.VuBdnlKWTbZUAcAgLpHCitQsKUM - this.baseline.VuBdnlKWTbZUAcAgLpHCitQsKUM;
			this.deltaState.KJFTYHZsYBLDAUtObKMfAEYhNkE = this.current.KJFTYHZsYBLDAUtObKMfAEYhNkE - this.baseline.KJFTYHZsYBLDAUtObKMfAEYhNkE;
			this.deltaState.muDLMsIcLZEBnOpxmHSVlsxuPI = this.current.muDLMsIcLZEBnOpxmHSVlsxuPI - this.baseline.muDLMsIcLZEBnOpxmHSVlsxuPI;
			this.deltaState.RifYVoSbPRqxtrFdcqsLlUMfcxg = this.current.RifYVoSbPRqxtrFdcqsLlUMfcxg - this.baseline.RifYVoSbPRqxtrFdcqsLlUMfcxg;
			for (int k = 0; k < this.current.HCYCIXaafPAzagbEJLRtXlIQphuo.Length; k++)
			{
				this.deltaState.HCYCIXaafPAzagbEJLRtXlIQphuo[k] = this.current.HCYCIXaafPAzagbEJLRtXlIQphuo[k] - this.baseline.HCYCIXaafPAzagbEJLRtXlIQphuo[k];
			}
			this.deltaState.BiSYXnNOkSHmbucWFzpHmndRMhG = this.current.BiSYXnNOkSHmbucWFzpHmndRMhG - this.baseline.BiSYXnNOkSHmbucWFzpHmndRMhG;
			this.deltaState.RmzQYXGnrZlBbjpJHgyKFrDajTc = this.current.RmzQYXGnrZlBbjpJHgyKFrDajTc - this.baseline.RmzQYXGnrZlBbjpJHgyKFrDajTc;
			this.deltaState.SrCYBgxDoYLhONXbvTISYSSwIKR = this.current.SrCYBgxDoYLhONXbvTISYSSwIKR - this.baseline.SrCYBgxDoYLhONXbvTISYSSwIKR;
			this.deltaState.RzfoBrrZTiYAfdkyMAmKooOAGHW = this.current.RzfoBrrZTiYAfdkyMAmKooOAGHW - this.baseline.RzfoBrrZTiYAfdkyMAmKooOAGHW;
			this.deltaState.DAMZQHZExrGbTqASDlyInMhXhpS = this.current.DAMZQHZExrGbTqASDlyInMhXhpS - this.baseline.DAMZQHZExrGbTqASDlyInMhXhpS;
			this.deltaState.cOEdkQbrgdUbsgBCRqAREphYMDTh = this.current.cOEdkQbrgdUbsgBCRqAREphYMDTh - this.baseline.cOEdkQbrgdUbsgBCRqAREphYMDTh;
			for (int n = 0; n < this.current.JPTbnsofiBuKnfHGDbadnjbhCiC.Length; n++)
			{
				this.deltaState.JPTbnsofiBuKnfHGDbadnjbhCiC[n] = this.current.JPTbnsofiBuKnfHGDbadnjbhCiC[n] - this.baseline.JPTbnsofiBuKnfHGDbadnjbhCiC[n];
			}
			// HasChanged is read only after every field of the delta is rebuilt, so it always sees
			// this call's differences and never a partly updated delta.
			this.hasChanges = this.HasChanged();
			// The baseline moves forward only when something differs. While the device is idle the
			// baseline stays put, and each later delta is still taken against the last state that
			// changed.
			if (this.hasChanges)
			{
				// Timestamp records the last call that found a change, not the last call. The idle
				// timeout in Decode counts from this value.
				this.snapshotTime = currentTime;
				this.baseline.TcaSmLvHIBIJrcYdGyrIriHwtqNk(this.current);
			}
		}
	}
}
