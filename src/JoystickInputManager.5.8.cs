/*
 * Moves joystick snapshots between a flat byte buffer and ButtonSnapshot objects, clears and
 * disposes the button reader, and rescales changed values through a filter. ReadSnapshot and
 * WriteSnapshot walk one fixed layout in the same order: ButtonIndexLimit button bytes, then 34
 * four-byte ints grouped as sliders, axes and hats. WriteSnapshot also appends a float time.
 * ResetState clears the report buffer and both snapshots under syncLock. AxisFilter runs an
 * AxisReader, copies the buttons, scales the changed values into filteredState, and resets that
 * state once no change arrives within eventTimeout.
 */
using System;
using System.Runtime.InteropServices;

using Rewired;
using Rewired.Utils;

internal partial class JoystickInputManager : PlatformInputManager, IJoystickPlatform {
	private partial class JoystickButtonReader : IDisposable {
		/// <summary>
		/// Decodes data into snapshot by moving a raw pointer through the layout WriteSnapshot
		/// produces. data must hold at least ButtonIndexLimit + 136 bytes (34 ints), and the
		/// trailing time float is not read back.
		/// </summary>
		private unsafe void ReadSnapshot(byte[] data, ButtonSnapshot snapshot) {
			fixed (byte* p = data) {
				int* n = (int*) p;
				int[] q = snapshot.Hats;
				int[] o = snapshot.Sliders;
				int[] r = snapshot.Sliders2;
				int[] s = snapshot.Sliders3;
				int[] t = snapshot.Sliders4;
				fixed (bool* c = snapshot.Buttons) {
					// Each bool takes one byte, so the first ButtonIndexLimit bytes are copied
					// straight into the pinned Buttons array.
					Marshal.Copy (data, 0, (IntPtr) c, ButtonIndexLimit);
				}
				// The pointer moves in bytes through nint, not by int-pointer steps, so the ints
				// start exactly ButtonIndexLimit bytes in. With a limit of 32, Sliders[0] is read
				// from byte 32 and Sliders[1] from byte 36.
				n = (int*) ((nint) n + ButtonIndexLimit);
				for (int i = 0; i < 2; i++) {
					o[i] = *n;
					n = (int*) ((nint) n + 4);
				}
				snapshot.Axis1 = *n;
				n = (int*) ((nint) n + 4);
				snapshot.Axis2 = *n;
				n = (int*) ((nint) n + 4);
				snapshot.Axis3 = *n;
				n = (int*) ((nint) n + 4);
				snapshot.Axis4 = *n;
				n = (int*) ((nint) n + 4);
				snapshot.Axis5 = *n;
				n = (int*) ((nint) n + 4);
				snapshot.Axis6 = *n;
				n = (int*) ((nint) n + 4);
				snapshot.Axis7 = *n;
				n = (int*) ((nint) n + 4);
				snapshot.Axis8 = *n;
				n = (int*) ((nint) n + 4);
				snapshot.Axis9 = *n;
				n = (int*) ((nint) n + 4);
				// The group order here must match WriteSnapshot field for field. Moving one group
				// would shift every later value by that group's size.
				for (int i = 0; i < 2; i++) {
					r[i] = *n;
					n = (int*) ((nint) n + 4);
				}
				snapshot.Axis10 = *n;
				n = (int*) ((nint) n + 4);
				snapshot.Axis11 = *n;
				n = (int*) ((nint) n + 4);
				snapshot.Axis12 = *n;
				n = (int*) ((nint) n + 4);
				for (int i = 0; i < 2; i++) {
					q[i] = *n;
					n = (int*) ((nint) n + 4);
				}
				snapshot.Axis13 = *n;
				n = (int*) ((nint) n + 4);
				snapshot.Axis14 = *n;
				n = (int*) ((nint) n + 4);
				snapshot.Axis15 = *n;
				n = (int*) ((nint) n + 4);
				for (int i = 0; i < 2; i++) {
					s[i] = *n;
					n = (int*) ((nint) n + 4);
				}
				snapshot.Axis16 = *n;
				n = (int*) ((nint) n + 4);
				snapshot.Axis17 = *n;
				n = (int*) ((nint) n + 4);
				snapshot.Axis18 = *n;
				n = (int*) ((nint) n + 4);
				for (int i = 0; i < 2; i++) {
					t[i] = *n;
					n = (int*) ((nint) n + 4);
				}
				snapshot.Axis19 = *n;
				n = (int*) ((nint) n + 4);
				snapshot.Axis20 = *n;
				n = (int*) ((nint) n + 4);
				snapshot.Axis21 = *n;
				n = (int*) ((nint) n + 4);
				snapshot.Axis22 = *n;
				n = (int*) ((nint) n + 4);
				snapshot.Axis23 = *n;
				n = (int*) ((nint) n + 4);
				snapshot.Axis24 = *n;
				n = (int*) ((nint) n + 4);
			}
		}
		/// <summary>
		/// Encodes snapshot into data in the order ReadSnapshot decodes, then adds time after the
		/// last int. data needs at least ButtonIndexLimit + 140 bytes.
		/// </summary>
		private unsafe void WriteSnapshot(ButtonSnapshot snapshot, float time, byte[] data) {
			fixed (byte* p = data) {
				int* q = (int*) p;
				int[] r = snapshot.Hats;
				int[] o = snapshot.Sliders;
				int[] s = snapshot.Sliders2;
				int[] t = snapshot.Sliders3;
				int[] u = snapshot.Sliders4;
				fixed (bool* c = snapshot.Buttons) {
					Marshal.Copy ((IntPtr) c, data, 0, ButtonIndexLimit);
				}
				q = (int*) ((nint) q + ButtonIndexLimit);
				for (int i = 0; i < 2; i++) {
					*q = o[i];
					q = (int*) ((nint) q + 4);
				}
				*q = snapshot.Axis1;
				q = (int*) ((nint) q + 4);
				*q = snapshot.Axis2;
				q = (int*) ((nint) q + 4);
				*q = snapshot.Axis3;
				q = (int*) ((nint) q + 4);
				*q = snapshot.Axis4;
				q = (int*) ((nint) q + 4);
				*q = snapshot.Axis5;
				q = (int*) ((nint) q + 4);
				*q = snapshot.Axis6;
				q = (int*) ((nint) q + 4);
				*q = snapshot.Axis7;
				q = (int*) ((nint) q + 4);
				*q = snapshot.Axis8;
				q = (int*) ((nint) q + 4);
				*q = snapshot.Axis9;
				q = (int*) ((nint) q + 4);
				for (int i = 0; i < 2; i++) {
					*q = s[i];
					q = (int*) ((nint) q + 4);
				}
				*q = snapshot.Axis10;
				q = (int*) ((nint) q + 4);
				*q = snapshot.Axis11;
				q = (int*) ((nint) q + 4);
				*q = snapshot.Axis12;
				q = (int*) ((nint) q + 4);
				for (int i = 0; i < 2; i++) {
					*q = r[i];
					q = (int*) ((nint) q + 4);
				}
				*q = snapshot.Axis13;
				q = (int*) ((nint) q + 4);
				*q = snapshot.Axis14;
				q = (int*) ((nint) q + 4);
				*q = snapshot.Axis15;
				q = (int*) ((nint) q + 4);
				for (int i = 0; i < 2; i++) {
					*q = t[i];
					q = (int*) ((nint) q + 4);
				}
				*q = snapshot.Axis16;
				q = (int*) ((nint) q + 4);
				*q = snapshot.Axis17;
				q = (int*) ((nint) q + 4);
				*q = snapshot.Axis18;
				q = (int*) ((nint) q + 4);
				for (int i = 0; i < 2; i++) {
					*q = u[i];
					q = (int*) ((nint) q + 4);
				}
				*q = snapshot.Axis19;
				q = (int*) ((nint) q + 4);
				*q = snapshot.Axis20;
				q = (int*) ((nint) q + 4);
				*q = snapshot.Axis21;
				q = (int*) ((nint) q + 4);
				*q = snapshot.Axis22;
				q = (int*) ((nint) q + 4);
				*q = snapshot.Axis23;
				q = (int*) ((nint) q + 4);
				*q = snapshot.Axis24;
				q = (int*) ((nint) q + 4);
				*(float*) q = time;
				q = (int*) ((nint) q + 4);
			}
		}
		/// <summary>
		/// Taking syncLock makes clearing the buffer and both snapshots one step with respect to
		/// other code that takes the same lock.
		/// </summary>
		private void ResetState() {
			lock (syncLock) {
				reportBuffer.Clear ();
				ClearSnapshot (backSnapshot);
				ClearSnapshot (currentSnapshot);
			}
		}
		/// <summary>
		/// A null snapshot is skipped, so ResetState works whether or not each snapshot exists.
		/// </summary>
		private void ClearSnapshot(ButtonSnapshot snapshot) {
			if (snapshot == null) {
				return;
			}
			Array.Clear (snapshot.Buttons, 0, ButtonIndexLimit);
			Array.Clear (snapshot.Sliders, 0, 2);
			snapshot.Axis1 = 0;
			snapshot.Axis2 = 0;
			snapshot.Axis3 = 0;
			snapshot.Axis4 = 0;
			snapshot.Axis5 = 0;
			snapshot.Axis6 = 0;
			snapshot.Axis7 = 0;
			snapshot.Axis8 = 0;
			snapshot.Axis9 = 0;
			Array.Clear (snapshot.Sliders2, 0, 2);
			snapshot.Axis10 = 0;
			snapshot.Axis11 = 0;
			snapshot.Axis12 = 0;
			// Unlike every other field, hats are set to -1 rather than 0, so a cleared snapshot
			// differs from a hat reading of 0. Only the first two entries are written.
			for (int i = 0; i < 2; i++) {
				snapshot.Hats[i] = -1;
			}
			snapshot.Axis13 = 0;
			snapshot.Axis14 = 0;
			snapshot.Axis15 = 0;
			Array.Clear (snapshot.Sliders3, 0, 2);
			snapshot.Axis16 = 0;
			snapshot.Axis17 = 0;
			snapshot.Axis18 = 0;
			Array.Clear (snapshot.Sliders4, 0, 2);
			snapshot.Axis19 = 0;
			snapshot.Axis20 = 0;
			snapshot.Axis21 = 0;
			snapshot.Axis22 = 0;
			snapshot.Axis23 = 0;
			snapshot.Axis24 = 0;
		}
		public void Dispose() {
			Dispose (true);
			GC.SuppressFinalize (this);
		}
		~JoystickButtonReader() {
			Dispose (false);
		}
		/// <summary>
		/// isDisposed turns repeat calls into no-ops. DisableUpdates runs only on an explicit
		/// Dispose, while removing the OnThreadUpdate handler runs on both the Dispose and the
		/// finalizer path.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if (isDisposed) {
				return;
			}
			if (disposing) {
				DisableUpdates();
			}
			if (PlatformRuntime.InputThread != null) {
				PlatformRuntime.InputThread.ThreadUpdateEvent -= OnThreadUpdate;
			}
			isDisposed = true;
		}
	}
	/// <summary>
	/// Pairs an AxisReader over a live snapshot with its own filteredState. The ranges and timeout
	/// set how values are rescaled and how long they are held.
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
		/// Returns null when either argument is null. Otherwise it builds a filter over state that
		/// takes its ranges, timeout, reader state and filtered values from source.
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
		/// Chains to the public constructor for a fresh reader and filtered snapshot on state.
		/// CopyFrom then overwrites them with the source's contents.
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
		/// The reader must compute its delta first, because HasChanges, DeltaState, SourceState and
		/// ChangeTime are all read from it afterwards.
		/// </summary>
		public void ComputeDelta(float currentTime) {
			ButtonSnapshot delta;
			ButtonSnapshot source;
			reader.ComputeDelta (currentTime);
			if (reader.HasChanges) {
				delta = reader.DeltaState;
				source = reader.SourceState;
				// Every axis, slider and hat is taken from the delta and passed through ScaleAxis.
				filteredState.Axis22 = ScaleAxis (delta.Axis22);
				filteredState.Axis23 = ScaleAxis (delta.Axis23);
				filteredState.Axis24 = ScaleAxis (delta.Axis24);
				filteredState.Axis13 = ScaleAxis (delta.Axis13);
				filteredState.Axis14 = ScaleAxis (delta.Axis14);
				filteredState.Axis15 = ScaleAxis (delta.Axis15);
				for (int i = 0; i < filteredState.Sliders3.Length; i++) {
					filteredState.Sliders3[i] = ScaleAxis (delta.Sliders3[i]);
				}
				for (int i = 0; i < filteredState.Hats.Length; i++) {
					filteredState.Hats[i] = ScaleAxis (delta.Hats[i]);
				}
				for (int i = 0; i < filteredState.Buttons.Length; i++) {
					// Buttons come from the reader's source state, not the delta, and are copied
					// without scaling.
					filteredState.Buttons[i] = source.Buttons[i];
				}
				filteredState.Axis19 = ScaleAxis (delta.Axis19);
				filteredState.Axis20 = ScaleAxis (delta.Axis20);
				filteredState.Axis21 = ScaleAxis (delta.Axis21);
				filteredState.Axis7 = ScaleAxis (delta.Axis7);
				filteredState.Axis8 = ScaleAxis (delta.Axis8);
				filteredState.Axis9 = ScaleAxis (delta.Axis9);
				for (int i = 0; i < filteredState.Sliders4.Length; i++) {
					filteredState.Sliders4[i] = ScaleAxis (delta.Sliders4[i]);
				}
				filteredState.Axis1 = ScaleAxis (delta.Axis1);
				filteredState.Axis2 = ScaleAxis (delta.Axis2);
				filteredState.Axis3 = ScaleAxis (delta.Axis3);
				filteredState.Axis4 = ScaleAxis (delta.Axis4);
				filteredState.Axis5 = ScaleAxis (delta.Axis5);
				filteredState.Axis6 = ScaleAxis (delta.Axis6);
				for (int i = 0; i < filteredState.Sliders.Length; i++) {
					filteredState.Sliders[i] = ScaleAxis (delta.Sliders[i]);
				}
				filteredState.Axis10 = ScaleAxis (delta.Axis10);
				filteredState.Axis11 = ScaleAxis (delta.Axis11);
				filteredState.Axis12 = ScaleAxis (delta.Axis12);
				filteredState.Axis16 = ScaleAxis (delta.Axis16);
				filteredState.Axis17 = ScaleAxis (delta.Axis17);
				filteredState.Axis18 = ScaleAxis (delta.Axis18);
				for (int i = 0; i < filteredState.Sliders2.Length; i++) {
					filteredState.Sliders2[i] = ScaleAxis (delta.Sliders2[i]);
				}
			}
			else if (currentTime >= reader.ChangeTime + eventTimeout) {
				// Without a change, the filtered values stay until eventTimeout past
				// reader.ChangeTime. For example, a ChangeTime of 2.0 with a timeout of 0.5 keeps
				// them until currentTime reaches 2.5.
				filteredState.Reset ();
			}
		}
		/// <summary>
		/// Copies the filtered values and the reader's state. It also copies the settings, so the
		/// target matches source in every stored field.
		/// </summary>
		public void CopyFrom(AxisFilter source) {
			filteredState.CopyFrom (source.filteredState);
			reader.CopyFrom (source.reader);
			axisMin = source.axisMin;
			axisMax = source.axisMax;
			axisZero = source.axisZero;
			eventTimeout = source.eventTimeout;
		}
		/// <summary>
		/// Passes value to MathTools.ValueInNewRange with axisMin..axisMax as the source range and
		/// -65535..65535 as the target range. axisZero is not passed.
		/// </summary>
		private int ScaleAxis(int value) {
			return MathTools.ValueInNewRange (value, axisMin, axisMax, -0xFFFF, 0xFFFF);
		}
	}
}
