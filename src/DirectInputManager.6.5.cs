/*
 * Keeps device input state and turns it into a rescaled snapshot. InputStateDelta wraps a source
 * ButtonStateTable with two tables it allocates itself, and exposes a frozen flag and a sample
 * time. ButtonSnapshot.Advance first updates that buffer for the given time. It then either clears
 * its target table once the latency window after the last sample has passed, or fills the target
 * from the buffer's tables, rescaling most values through RescaleAxis. CopyFrom duplicates a whole
 * snapshot, both tables and its scalar settings.
 */
using Rewired;
using Rewired.Utils;

partial class DirectInputManager
	: PlatformInputManager, IInputSource2
{
	partial class InputStateDelta
	{
		float startTime;
		ButtonStateTable current;
		/// <summary>
		/// Current holds the table passed to the constructor, while pendingState and delta get
		/// fresh tables there.
		/// </summary>
		ButtonStateTable pendingState;
		ButtonStateTable delta;
		bool hasPendingChanges;
		float lastTime;

		public ButtonStateTable Current
		{
			get { return current; }
		}

		/// <summary>
		/// Returns the delta table; Advance reads nearly every value it copies from this one.
		/// </summary>
		public ButtonStateTable PreviousState
		{
			get { return delta; }
		}

		/// <summary>
		/// Reports hasPendingChanges; Advance fills its target only while this is true.
		/// </summary>
		public bool IsFrozen
		{
			get { return hasPendingChanges; }
		}

		/// <summary>
		/// Advance adds latency to this value to decide when a non-frozen snapshot clears its
		/// target.
		/// </summary>
		public float SampleTime
		{
			get { return lastTime; }
		}

		public InputStateDelta(ButtonStateTable sourceState)
		{
			current = sourceState;
			pendingState = new ButtonStateTable();
			delta = new ButtonStateTable();
		}
	}

	partial class ButtonSnapshot
	{
		/// <summary>
		/// Two outcomes: when the buffer is not frozen, the target is left alone or cleared, and
		/// when it is frozen, the target is rebuilt from the buffer.
		/// </summary>
		public void Advance(float time)
		{
			// Runs before the checks below so IsFrozen and SampleTime reflect this time value.
			stateBuffer.Update2(time);
			if (!stateBuffer.IsFrozen)
			{
				// With SampleTime 1.0 and latency 0.25, a time of 1.2 keeps the target as is,
				// while 1.25 or later clears it.
				if (time >= stateBuffer.SampleTime + latency)
				{
					targetState.Clear();
				}
				return;
			}
			ButtonStateTable previous = stateBuffer.PreviousState;
			ButtonStateTable current = stateBuffer.Current;
			targetState.oZNDHPHeJwKVVKLxGuZEcBTBdoVv = RescaleAxis(previous.oZNDHPHeJwKVVKLxGuZEcBTBdoVv);
			// Each loop is bounded by the target's array length, so the matching source array must
			// be at least that long.
			for (int i = 0; i < targetState.jnGwaOdYNxreDVRoYjTYdBDHvPLc.Length; i++)
			{
				targetState.jnGwaOdYNxreDVRoYjTYdBDHvPLc[i] = RescaleAxis(previous.jnGwaOdYNxreDVRoYjTYdBDHvPLc[i]);
			}
			for (int i = 0; i < targetState.riNgAyocsPUtyGIZtNXYwhlxqHd.Length; i++)
			{
				targetState.riNgAyocsPUtyGIZtNXYwhlxqHd[i] = RescaleAxis(previous.riNgAyocsPUtyGIZtNXYwhlxqHd[i]);
			}
			for (int i = 0; i < targetState.PjuUiXpbodbpyfzkUUjLriJAMuv.Length; i++)
			{
				// This array alone is taken from current and copied unchanged, without rescaling.
				targetState.PjuUiXpbodbpyfzkUUjLriJAMuv[i] = current.PjuUiXpbodbpyfzkUUjLriJAMuv[i];
			}
			for (int i = 0; i < targetState.CFMQUoeKwKejCecpkOVbugXDNnj.Length; i++)
			{
				targetState.CFMQUoeKwKejCecpkOVbugXDNnj[i] = RescaleAxis(previous.CFMQUoeKwKejCecpkOVbugXDNnj[i]);
			}
			for (int i = 0; i < targetState.OxhOOYAYkblWRNGsDeTxQEAVIUa.Length; i++)
			{
				targetState.OxhOOYAYkblWRNGsDeTxQEAVIUa[i] = RescaleAxis(previous.OxhOOYAYkblWRNGsDeTxQEAVIUa[i]);
			}
			for (int i = 0; i < targetState.SEixJuEoitifCBJdBiUnOanZNvC.Length; i++)
			{
				targetState.SEixJuEoitifCBJdBiUnOanZNvC[i] = RescaleAxis(previous.SEixJuEoitifCBJdBiUnOanZNvC[i]);
			}
			targetState.DubEpyTFiBmhzeqWfCHVjcILKTO = RescaleAxis(previous.DubEpyTFiBmhzeqWfCHVjcILKTO);
			targetState.nJyxDRBWeUQDaFGCMHlqFLLaupj = RescaleAxis(previous.nJyxDRBWeUQDaFGCMHlqFLLaupj);
			targetState.EGmOpeywQZwQpyuUTuoKYKGUFhMd = RescaleAxis(previous.EGmOpeywQZwQpyuUTuoKYKGUFhMd);
			targetState.RmoJsLvSncBNekFZYvXEUzWgiys = RescaleAxis(previous.RmoJsLvSncBNekFZYvXEUzWgiys);
			targetState.lQFReIKeTlJJvZHwteHJkFdPrDX = RescaleAxis(previous.lQFReIKeTlJJvZHwteHJkFdPrDX);
			targetState.IKSGVlqnKdbdCVyNyDWZWxCHYKk = RescaleAxis(previous.IKSGVlqnKdbdCVyNyDWZWxCHYKk);
			targetState.fKPUxmHliJStdDdjzCIeiNeFQqD = RescaleAxis(previous.fKPUxmHliJStdDdjzCIeiNeFQqD);
			targetState.mtfGGmKNrUxVYuyXLTSuirPpwytT = RescaleAxis(previous.mtfGGmKNrUxVYuyXLTSuirPpwytT);
			targetState.NqsSSBYfuAvpnwTHWRrsTmaModG = RescaleAxis(previous.NqsSSBYfuAvpnwTHWRrsTmaModG);
			targetState.rXwgEkgsddcwUhuDxQrinvioHKfE = RescaleAxis(previous.rXwgEkgsddcwUhuDxQrinvioHKfE);
			targetState.DYALRASZYJOasVvIPmLqRpplysM = RescaleAxis(previous.DYALRASZYJOasVvIPmLqRpplysM);
			targetState.aXkcMLgbOMqCgeZJfnmoRQURinDc = RescaleAxis(previous.aXkcMLgbOMqCgeZJfnmoRQURinDc);
			targetState.EOEauyZRUOTOGZsQQizYLDWqGhMi = RescaleAxis(previous.EOEauyZRUOTOGZsQQizYLDWqGhMi);
			targetState.KvxHFExEsNpcoOUyLVBCOWdnKbE = RescaleAxis(previous.KvxHFExEsNpcoOUyLVBCOWdnKbE);
			targetState.pefRmVRshPfzBjcaRjxVEKhwcxJ = RescaleAxis(previous.pefRmVRshPfzBjcaRjxVEKhwcxJ);
			targetState.SPHASyDzCGQaGIJFInLXMOeLnHc = RescaleAxis(previous.SPHASyDzCGQaGIJFInLXMOeLnHc);
			targetState.MFhQEItaVkFrTIcEVJMfBHhVQpp = RescaleAxis(previous.MFhQEItaVkFrTIcEVJMfBHhVQpp);
			targetState.KoMbWEhimnBVYcJtdVTQLmHQYgsR = RescaleAxis(previous.KoMbWEhimnBVYcJtdVTQLmHQYgsR);
			targetState.HBrUNCTWUeREEzahremKtgGUSnA = RescaleAxis(previous.HBrUNCTWUeREEzahremKtgGUSnA);
			targetState.DUshKLQrkcwJMXxucRAbcWBQcY = RescaleAxis(previous.DUshKLQrkcwJMXxucRAbcWBQcY);
			targetState.AORyFhoJnzhcQTLIjzIxUxgkXfc = RescaleAxis(previous.AORyFhoJnzhcQTLIjzIxUxgkXfc);
			targetState.ZGEEKEbtwgZCERlmXgTpYjUTiMC = RescaleAxis(previous.ZGEEKEbtwgZCERlmXgTpYjUTiMC);
			targetState.UJRmAMDICKBFWABexhtnukxMdyOn = RescaleAxis(previous.UJRmAMDICKBFWABexhtnukxMdyOn);
		}

		/// <summary>
		/// Copies the target table and the buffer through their own CopyFrom, then the range, frame
		/// index and latency, so RescaleAxis and the clearing check behave as in other.
		/// </summary>
		public void CopyFrom(ButtonSnapshot other)
		{
			targetState.CopyFrom(other.targetState);
			stateBuffer.CopyFrom(other.stateBuffer);
			rangeMin = other.rangeMin;
			rangeMax = other.rangeMax;
			frameIndex = other.frameIndex;
			latency = other.latency;
		}

		/// <summary>
		/// Passes value with rangeMin..rangeMax as its source range and -65535..65535 as the target
		/// range.
		/// </summary>
		int RescaleAxis(int value)
		{
			return MathTools.ValueInNewRange(value, rangeMin, rangeMax, -65535, 65535);
		}
	}
}
