using System;
using System.Runtime.InteropServices;

using Rewired;
using Rewired.Utils;

internal partial class JoystickInputManager : PlatformInputManager, IJoystickPlatform {
	private partial class JoystickButtonReader : IDisposable {
		/// <summary>
		/// Unpacks a packed report into the snapshot. The layout is ButtonIndexLimit bool bytes,
		/// then 4-byte ints in a fixed field order. This order must match WriteSnapshot exactly, or
		/// every field after the first change will be read shifted.
		/// </summary>
		private unsafe void ReadSnapshot(byte[] data, ButtonSnapshot snapshot) {
			fixed (byte* p = data) {
				int* n = (int*) p;
				int[] q = snapshot.OWxEfnvftLvBcBCwLKDQDFtEuqw;
				int[] o = snapshot.jGFIXEVjNbxXiGbhttzgzMpyjdX;
				int[] r = snapshot.lEUGrlaZbhusKaSadtNjPfrqwGLu;
				int[] s = snapshot.KSscTJiGOzFeZGBhofOIcuFugcMl;
				int[] t = snapshot.pAyCzRdxKUcSAroQWBrUBBvayiR;
				fixed (bool* c = snapshot.kaCbYWacbtipaGopfisNwAVPrJoy) {
					// Copies one byte per bool for ButtonIndexLimit entries. The bool array and
					// data must both hold at least that many bytes.
					Marshal.Copy (data, 0, (IntPtr) c, ButtonIndexLimit);
				}
				// The ints start right after the button bytes. If ButtonIndexLimit is not a
				// multiple of 4, these int reads are unaligned. That works on x86 but is part of
				// the layout contract.
				n = (int*) ((nint) n + ButtonIndexLimit);
				// Each two-element array field is stored inline as two consecutive ints.
				for (int i = 0; i < 2; i++) {
					o[i] = *n;
					n = (int*) ((nint) n + 4);
				}
				snapshot.smVlOzChnLbKltkHJPBPULYklEP = *n;
				n = (int*) ((nint) n + 4);
				snapshot.OxYEbWIUrKbGuGYRFceqtwNXmKgg = *n;
				n = (int*) ((nint) n + 4);
				snapshot.nYKldyfXiLUvMvHbxbdIjKPbIcJ = *n;
				n = (int*) ((nint) n + 4);
				snapshot.sVGBJGEecgHRiUnAwOuUhnWLMJju = *n;
				n = (int*) ((nint) n + 4);
				snapshot.UqnaRLeFGvgPvaUlALSRkRhAwkcS = *n;
				n = (int*) ((nint) n + 4);
				snapshot.bUqZDqvFNvjpEEAWQAyVpOYspsv = *n;
				n = (int*) ((nint) n + 4);
				snapshot.EKYCZrjiixscUxSOZsLcUFiLkxm = *n;
				n = (int*) ((nint) n + 4);
				snapshot.kGkkNHRFCBoCiCOwlwbocHrUvRP = *n;
				n = (int*) ((nint) n + 4);
				snapshot.HmGYPYwTFUQjkGeKBjledLQTgWAi = *n;
				n = (int*) ((nint) n + 4);
				for (int i = 0; i < 2; i++) {
					r[i] = *n;
					n = (int*) ((nint) n + 4);
				}
				snapshot.nDNCAZhaMgWFLdBRznVdOchenKei = *n;
				n = (int*) ((nint) n + 4);
				snapshot.dugCXLpubtXbOAacvgKGXHFrpRj = *n;
				n = (int*) ((nint) n + 4);
				snapshot.kGFFQXgCHudZSxcqHyxKcOYrqMLK = *n;
				n = (int*) ((nint) n + 4);
				for (int i = 0; i < 2; i++) {
					q[i] = *n;
					n = (int*) ((nint) n + 4);
				}
				snapshot.owoRlHCmoqNgRHNsGAuWYWMyPAT = *n;
				n = (int*) ((nint) n + 4);
				snapshot.xphooGxlGrVvgEnMDcaCDflJvweQ = *n;
				n = (int*) ((nint) n + 4);
				snapshot.kyyGPVuhwuSdQGdxblFbtrAmhfF = *n;
				n = (int*) ((nint) n + 4);
				for (int i = 0; i < 2; i++) {
					s[i] = *n;
					n = (int*) ((nint) n + 4);
				}
				snapshot.rTgVajOKXSHOKIHHeQkGqKKTEQPk = *n;
				n = (int*) ((nint) n + 4);
				snapshot.tlNgTVyNnDBjmkBjdIGUoldWvtFp = *n;
				n = (int*) ((nint) n + 4);
				snapshot.QJWkScKiJNpPJulbhcILphsBVRC = *n;
				n = (int*) ((nint) n + 4);
				for (int i = 0; i < 2; i++) {
					t[i] = *n;
					n = (int*) ((nint) n + 4);
				}
				snapshot.CzzabtWDfJyYtQwaPLwuHVwyFcY = *n;
				n = (int*) ((nint) n + 4);
				snapshot.JqVAUnAAeMLmWvPOpFdyYORWXKo = *n;
				n = (int*) ((nint) n + 4);
				snapshot.oNMDQEZErYRnzbMYoLKasRkvlLB = *n;
				n = (int*) ((nint) n + 4);
				snapshot.PJlXKAxPUwXzNQgoeAGCiVPuLTE = *n;
				n = (int*) ((nint) n + 4);
				snapshot.pMjOEFMOmUgUiCZEcwgVorCqOOvj = *n;
				n = (int*) ((nint) n + 4);
				snapshot.dulMBPCTOIHdGQGlPsubPNtfNRV = *n;
				n = (int*) ((nint) n + 4);
			}
		}
		/// <summary>
		/// Inverse of ReadSnapshot with the same field order, plus one trailing 4-byte float time.
		/// The buffer must therefore be ButtonIndexLimit + 33 * 4 bytes: 31 single fields, five
		/// arrays of 2, and the time. For example, with ButtonIndexLimit = 128 that is 128 + 132 =
		/// 260 bytes.
		/// </summary>
		private unsafe void WriteSnapshot(ButtonSnapshot snapshot, float time, byte[] data) {
			fixed (byte* p = data) {
				int* q = (int*) p;
				int[] r = snapshot.OWxEfnvftLvBcBCwLKDQDFtEuqw;
				int[] o = snapshot.jGFIXEVjNbxXiGbhttzgzMpyjdX;
				int[] s = snapshot.lEUGrlaZbhusKaSadtNjPfrqwGLu;
				int[] t = snapshot.KSscTJiGOzFeZGBhofOIcuFugcMl;
				int[] u = snapshot.pAyCzRdxKUcSAroQWBrUBBvayiR;
				fixed (bool* c = snapshot.kaCbYWacbtipaGopfisNwAVPrJoy) {
					Marshal.Copy ((IntPtr) c, data, 0, ButtonIndexLimit);
				}
				// Advances by ButtonIndexLimit bytes, not ints. n and q are int pointers, so they
				// are moved through nint to step in bytes.
				q = (int*) ((nint) q + ButtonIndexLimit);
				for (int i = 0; i < 2; i++) {
					*q = o[i];
					q = (int*) ((nint) q + 4);
				}
				*q = snapshot.smVlOzChnLbKltkHJPBPULYklEP;
				q = (int*) ((nint) q + 4);
				*q = snapshot.OxYEbWIUrKbGuGYRFceqtwNXmKgg;
				q = (int*) ((nint) q + 4);
				*q = snapshot.nYKldyfXiLUvMvHbxbdIjKPbIcJ;
				q = (int*) ((nint) q + 4);
				*q = snapshot.sVGBJGEecgHRiUnAwOuUhnWLMJju;
				q = (int*) ((nint) q + 4);
				*q = snapshot.UqnaRLeFGvgPvaUlALSRkRhAwkcS;
				q = (int*) ((nint) q + 4);
				*q = snapshot.bUqZDqvFNvjpEEAWQAyVpOYspsv;
				q = (int*) ((nint) q + 4);
				*q = snapshot.EKYCZrjiixscUxSOZsLcUFiLkxm;
				q = (int*) ((nint) q + 4);
				*q = snapshot.kGkkNHRFCBoCiCOwlwbocHrUvRP;
				q = (int*) ((nint) q + 4);
				*q = snapshot.HmGYPYwTFUQjkGeKBjledLQTgWAi;
				q = (int*) ((nint) q + 4);
				for (int i = 0; i < 2; i++) {
					*q = s[i];
					q = (int*) ((nint) q + 4);
				}
				*q = snapshot.nDNCAZhaMgWFLdBRznVdOchenKei;
				q = (int*) ((nint) q + 4);
				*q = snapshot.dugCXLpubtXbOAacvgKGXHFrpRj;
				q = (int*) ((nint) q + 4);
				*q = snapshot.kGFFQXgCHudZSxcqHyxKcOYrqMLK;
				q = (int*) ((nint) q + 4);
				for (int i = 0; i < 2; i++) {
					*q = r[i];
					q = (int*) ((nint) q + 4);
				}
				*q = snapshot.owoRlHCmoqNgRHNsGAuWYWMyPAT;
				q = (int*) ((nint) q + 4);
				*q = snapshot.xphooGxlGrVvgEnMDcaCDflJvweQ;
				q = (int*) ((nint) q + 4);
				*q = snapshot.kyyGPVuhwuSdQGdxblFbtrAmhfF;
				q = (int*) ((nint) q + 4);
				for (int i = 0; i < 2; i++) {
					*q = t[i];
					q = (int*) ((nint) q + 4);
				}
				*q = snapshot.rTgVajOKXSHOKIHHeQkGqKKTEQPk;
				q = (int*) ((nint) q + 4);
				*q = snapshot.tlNgTVyNnDBjmkBjdIGUoldWvtFp;
				q = (int*) ((nint) q + 4);
				*q = snapshot.QJWkScKiJNpPJulbhcILphsBVRC;
				q = (int*) ((nint) q + 4);
				for (int i = 0; i < 2; i++) {
					*q = u[i];
					q = (int*) ((nint) q + 4);
				}
				*q = snapshot.CzzabtWDfJyYtQwaPLwuHVwyFcY;
				q = (int*) ((nint) q + 4);
				*q = snapshot.JqVAUnAAeMLmWvPOpFdyYORWXKo;
				q = (int*) ((nint) q + 4);
				*q = snapshot.oNMDQEZErYRnzbMYoLKasRkvlLB;
				q = (int*) ((nint) q + 4);
				*q = snapshot.PJlXKAxPUwXzNQgoeAGCiVPuLTE;
				q = (int*) ((nint) q + 4);
				*q = snapshot.pMjOEFMOmUgUiCZEcwgVorCqOOvj;
				q = (int*) ((nint) q + 4);
				*q = snapshot.dulMBPCTOIHdGQGlPsubPNtfNRV;
				q = (int*) ((nint) q + 4);
				*(float*) q = time;
				q = (int*) ((nint) q + 4);
			}
		}
		/// <summary>
		/// Clears the pending reports and both snapshots under syncLock. This keeps a concurrent
		/// update from republishing old state halfway through the reset.
		/// </summary>
		private void ResetState() {
			lock (syncLock) {
				reportBuffer.Clear ();
				ClearSnapshot (backSnapshot);
				ClearSnapshot (currentSnapshot);
			}
		}
		/// <summary>
		/// Null snapshots are ignored, so a reset before the snapshots are allocated is harmless.
		/// </summary>
		private void ClearSnapshot(ButtonSnapshot snapshot) {
			if (snapshot == null) {
				return;
			}
			Array.Clear (snapshot.kaCbYWacbtipaGopfisNwAVPrJoy, 0, ButtonIndexLimit);
			Array.Clear (snapshot.jGFIXEVjNbxXiGbhttzgzMpyjdX, 0, 2);
			snapshot.smVlOzChnLbKltkHJPBPULYklEP = 0;
			snapshot.OxYEbWIUrKbGuGYRFceqtwNXmKgg = 0;
			snapshot.nYKldyfXiLUvMvHbxbdIjKPbIcJ = 0;
			snapshot.sVGBJGEecgHRiUnAwOuUhnWLMJju = 0;
			snapshot.UqnaRLeFGvgPvaUlALSRkRhAwkcS = 0;
			snapshot.bUqZDqvFNvjpEEAWQAyVpOYspsv = 0;
			snapshot.EKYCZrjiixscUxSOZsLcUFiLkxm = 0;
			snapshot.kGkkNHRFCBoCiCOwlwbocHrUvRP = 0;
			snapshot.HmGYPYwTFUQjkGeKBjledLQTgWAi = 0;
			Array.Clear (snapshot.lEUGrlaZbhusKaSadtNjPfrqwGLu, 0, 2);
			snapshot.nDNCAZhaMgWFLdBRznVdOchenKei = 0;
			snapshot.dugCXLpubtXbOAacvgKGXHFrpRj = 0;
			snapshot.kGFFQXgCHudZSxcqHyxKcOYrqMLK = 0;
			// This array resets to -1 rather than 0, unlike every other field. Code that treats 0
			// as the neutral value for it would misread a cleared snapshot.
			for (int i = 0; i < 2; i++) {
				snapshot.OWxEfnvftLvBcBCwLKDQDFtEuqw[i] = -1;
			}
			snapshot.owoRlHCmoqNgRHNsGAuWYWMyPAT = 0;
			snapshot.xphooGxlGrVvgEnMDcaCDflJvweQ = 0;
			snapshot.kyyGPVuhwuSdQGdxblFbtrAmhfF = 0;
			Array.Clear (snapshot.KSscTJiGOzFeZGBhofOIcuFugcMl, 0, 2);
			snapshot.rTgVajOKXSHOKIHHeQkGqKKTEQPk = 0;
			snapshot.tlNgTVyNnDBjmkBjdIGUoldWvtFp = 0;
			snapshot.QJWkScKiJNpPJulbhcILphsBVRC = 0;
			Array.Clear (snapshot.pAyCzRdxKUcSAroQWBrUBBvayiR, 0, 2);
			snapshot.CzzabtWDfJyYtQwaPLwuHVwyFcY = 0;
			snapshot.JqVAUnAAeMLmWvPOpFdyYORWXKo = 0;
			snapshot.oNMDQEZErYRnzbMYoLKasRkvlLB = 0;
			snapshot.PJlXKAxPUwXzNQgoeAGCiVPuLTE = 0;
			snapshot.pMjOEFMOmUgUiCZEcwgVorCqOOvj = 0;
			snapshot.dulMBPCTOIHdGQGlPsubPNtfNRV = 0;
		}
		/// <summary>
		/// Standard dispose pattern. The finalizer path skips DisableUpdates and only unhooks the
		/// thread update event.
		/// </summary>
		public void Dispose() {
			Dispose (true);
			GC.SuppressFinalize (this);
		}
		~JoystickButtonReader() {
			Dispose (false);
		}
		protected virtual void Dispose(bool disposing) {
			// Repeated calls are ignored once the first one has finished.
			if (isDisposed) {
				return;
			}
			if (disposing) {
				DisableUpdates();
			}
			// The runtime object may already be gone at shutdown, so the handler is removed only
			// if it still exists.
			if (PlatformRuntime.ZgFoJFsJTUTankxraNuPnsgsipf != null) {
				PlatformRuntime.ZgFoJFsJTUTankxraNuPnsgsipf.ThreadUpdateEvent -= OnThreadUpdate;
			}
			isDisposed = true;
		}
	}
	/// <summary>
	/// Wraps an AxisReader and republishes its deltas with every axis rescaled from [axisMin,
	/// axisMax] to ±0xFFFF. Button bools are copied through unscaled.
	/// </summary>
	private class AxisFilter {
		private ButtonSnapshot filteredState;
		private AxisReader reader;
		private int axisMin;
		private int axisMax;
		private int axisZero;
		private float eventTimeout;
		public ButtonSnapshot State {
			get { return filteredState; }
		}
		/// <summary>
		/// Returns null instead of throwing when either argument is missing. Callers must check the
		/// result.
		/// </summary>
		public static AxisFilter Create(AxisFilter source, ButtonSnapshot state) {
			if (source == null || state == null) {
				return null;
			}
			return new AxisFilter (source, state);
		}
		public AxisFilter(ButtonSnapshot state, int axisMin, int axisMax, int axisZero, float eventTimeout) : this (axisMin, axisMax, axisZero, eventTimeout) {
			reader = new AxisReader (state);
			filteredState = new ButtonSnapshot ();
		}
		/// <summary>
		/// Builds a fresh reader over the new state, then overwrites it with the source's reader
		/// and filtered state. The result is a copy bound to a different snapshot.
		/// </summary>
		private AxisFilter(AxisFilter source, ButtonSnapshot state) : this (state, source.axisMin, source.axisMax, source.axisZero, source.eventTimeout) {
			CopyFrom (source);
		}
		private AxisFilter(int axisMin, int axisMax, int axisZero, float axisTimeout) {
			this.axisMin = axisMin;
			this.axisMax = axisMax;
			this.axisZero = axisZero;
			eventTimeout = axisTimeout;
		}
		/// <summary>
		/// When the reader reports changes, each axis field comes from the delta state, scaled.
		/// Buttons, however, are taken from the source state, because a delta has no meaning for a
		/// pressed or released flag. If nothing has changed for eventTimeout since the last change,
		/// the filtered state is reset instead, so stale axis values do not persist.
		/// </summary>
		public void ComputeDelta(float currentTime) {
			ButtonSnapshot delta;
			ButtonSnapshot source;
			reader.ComputeDelta (currentTime);
			if (reader.HasChanges) {
				delta = reader.DeltaState;
				source = reader.SourceState;
				filteredState.PJlXKAxPUwXzNQgoeAGCiVPuLTE = ScaleAxis (delta.PJlXKAxPUwXzNQgoeAGCiVPuLTE);
				filteredState.pMjOEFMOmUgUiCZEcwgVorCqOOvj = ScaleAxis (delta.pMjOEFMOmUgUiCZEcwgVorCqOOvj);
				filteredState.dulMBPCTOIHdGQGlPsubPNtfNRV = ScaleAxis (delta.dulMBPCTOIHdGQGlPsubPNtfNRV);
				filteredState.owoRlHCmoqNgRHNsGAuWYWMyPAT = ScaleAxis (delta.owoRlHCmoqNgRHNsGAuWYWMyPAT);
				filteredState.xphooGxlGrVvgEnMDcaCDflJvweQ = ScaleAxis (delta.xphooGxlGrVvgEnMDcaCDflJvweQ);
				filteredState.kyyGPVuhwuSdQGdxblFbtrAmhfF = ScaleAxis (delta.kyyGPVuhwuSdQGdxblFbtrAmhfF);
				// These loops take their bound from filteredState. The delta and source arrays
				// must be at least as long as the filtered ones.
				for (int i = 0; i < filteredState.KSscTJiGOzFeZGBhofOIcuFugcMl.Length; i++) {
					filteredState.KSscTJiGOzFeZGBhofOIcuFugcMl[i] = ScaleAxis (delta.KSscTJiGOzFeZGBhofOIcuFugcMl[i]);
				}
				for (int i = 0; i < filteredState.OWxEfnvftLvBcBCwLKDQDFtEuqw.Length; i++) {
					filteredState.OWxEfnvftLvBcBCwLKDQDFtEuqw[i] = ScaleAxis (delta.OWxEfnvftLvBcBCwLKDQDFtEuqw[i]);
				}
				for (int i = 0; i < filteredState.kaCbYWacbtipaGopfisNwAVPrJoy.Length; i++) {
					filteredState.kaCbYWacbtipaGopfisNwAVPrJoy[i] = source.kaCbYWacbtipaGopfisNwAVPrJoy[i];
				}
				filteredState.CzzabtWDfJyYtQwaPLwuHVwyFcY = ScaleAxis (delta.CzzabtWDfJyYtQwaPLwuHVwyFcY);
				filteredState.JqVAUnAAeMLmWvPOpFdyYORWXKo = ScaleAxis (delta.JqVAUnAAeMLmWvPOpFdyYORWXKo);
				filteredState.oNMDQEZErYRnzbMYoLKasRkvlLB = ScaleAxis (delta.oNMDQEZErYRnzbMYoLKasRkvlLB);
				filteredState.EKYCZrjiixscUxSOZsLcUFiLkxm = ScaleAxis (delta.EKYCZrjiixscUxSOZsLcUFiLkxm);
				filteredState.kGkkNHRFCBoCiCOwlwbocHrUvRP = ScaleAxis (delta.kGkkNHRFCBoCiCOwlwbocHrUvRP);
				filteredState.HmGYPYwTFUQjkGeKBjledLQTgWAi = ScaleAxis (delta.HmGYPYwTFUQjkGeKBjledLQTgWAi);
				for (int i = 0; i < filteredState.pAyCzRdxKUcSAroQWBrUBBvayiR.Length; i++) {
					filteredState.pAyCzRdxKUcSAroQWBrUBBvayiR[i] = ScaleAxis (delta.pAyCzRdxKUcSAroQWBrUBBvayiR[i]);
				}
				filteredState.smVlOzChnLbKltkHJPBPULYklEP = ScaleAxis (delta.smVlOzChnLbKltkHJPBPULYklEP);
				filteredState.OxYEbWIUrKbGuGYRFceqtwNXmKgg = ScaleAxis (delta.OxYEbWIUrKbGuGYRFceqtwNXmKgg);
				filteredState.nYKldyfXiLUvMvHbxbdIjKPbIcJ = ScaleAxis (delta.nYKldyfXiLUvMvHbxbdIjKPbIcJ);
				filteredState.sVGBJGEecgHRiUnAwOuUhnWLMJju = ScaleAxis (delta.sVGBJGEecgHRiUnAwOuUhnWLMJju);
				filteredState.UqnaRLeFGvgPvaUlALSRkRhAwkcS = ScaleAxis (delta.UqnaRLeFGvgPvaUlALSRkRhAwkcS);
				filteredState.bUqZDqvFNvjpEEAWQAyVpOYspsv = ScaleAxis (delta.bUqZDqvFNvjpEEAWQAyVpOYspsv);
				for (int i = 0; i < filteredState.jGFIXEVjNbxXiGbhttzgzMpyjdX.Length; i++) {
					filteredState.jGFIXEVjNbxXiGbhttzgzMpyjdX[i] = ScaleAxis (delta.jGFIXEVjNbxXiGbhttzgzMpyjdX[i]);
				}
				filteredState.nDNCAZhaMgWFLdBRznVdOchenKei = ScaleAxis (delta.nDNCAZhaMgWFLdBRznVdOchenKei);
				filteredState.dugCXLpubtXbOAacvgKGXHFrpRj = ScaleAxis (delta.dugCXLpubtXbOAacvgKGXHFrpRj);
				filteredState.kGFFQXgCHudZSxcqHyxKcOYrqMLK = ScaleAxis (delta.kGFFQXgCHudZSxcqHyxKcOYrqMLK);
				filteredState.rTgVajOKXSHOKIHHeQkGqKKTEQPk = ScaleAxis (delta.rTgVajOKXSHOKIHHeQkGqKKTEQPk);
				filteredState.tlNgTVyNnDBjmkBjdIGUoldWvtFp = ScaleAxis (delta.tlNgTVyNnDBjmkBjdIGUoldWvtFp);
				filteredState.QJWkScKiJNpPJulbhcILphsBVRC = ScaleAxis (delta.QJWkScKiJNpPJulbhcILphsBVRC);
				for (int i = 0; i < filteredState.lEUGrlaZbhusKaSadtNjPfrqwGLu.Length; i++) {
					filteredState.lEUGrlaZbhusKaSadtNjPfrqwGLu[i] = ScaleAxis (delta.lEUGrlaZbhusKaSadtNjPfrqwGLu[i]);
				}
			}
			else if (currentTime >= reader.ChangeTime + eventTimeout) {
				filteredState.ZWgFcVDtWkGjxZljnIiUdwjcskZc ();
			}
		}
		/// <summary>
		/// The range, zero and timeout are copied as well, so after this call the filter behaves
		/// exactly like the source, not like its own constructor arguments.
		/// </summary>
		public void CopyFrom(AxisFilter source) {
			filteredState.rqlysVMMInLhUhRGgFAIeUXhgHU (source.filteredState);
			reader.CopyFrom (source.reader);
			axisMin = source.axisMin;
			axisMax = source.axisMax;
			axisZero = source.axisZero;
			eventTimeout = source.eventTimeout;
		}
		/// <summary>
		/// Maps linearly from the device range onto -65535..65535. For example, with axisMin = 0
		/// and axisMax = 255, an input of 255 gives 65535, 0 gives -65535, and about 127.5 gives 0.
		/// axisZero is stored but is not used here.
		/// </summary>
		private int ScaleAxis(int value) {
			return MathTools.ValueInNewRange (value, axisMin, axisMax, -0xFFFF, 0xFFFF);
		}
	}
}
