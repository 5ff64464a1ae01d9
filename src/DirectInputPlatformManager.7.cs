/*
 * Packs a controller's AxisState into a LowLevelInputEvent's raw buffer, and turns raw axis
 * readings into a rescaled state. WriteToLowLevelEvent writes, in order, a timestamp, packed
 * button bits, normalized axis floats and two hat ints at offsets the event supplies. AxisFilter
 * owns an InputState wrapped around a live AxisState. On each Process2 call it refreshes that
 * InputState for the given time. Once the InputState is primed, it fills its own currentState with
 * rescaled axes taken from Previous and with button states taken from Latest.
 */
using Rewired;
using Rewired.Utils;
using System;
using UnityEngine;

internal partial class DirectInputPlatformManager : PlatformInputManager, IControllerInput {
  private partial class ButtonStateBuffer : IDisposable {
    public partial class ButtonEventQueue {
      /// <summary>
      /// Writes straight into the event's unmanaged buffer with no bounds checks, so the event's
      /// start offsets and the AxisState array lengths must match what is written here.
      /// </summary>
      public static unsafe void WriteToLowLevelEvent(AxisState state, double timestamp, LowLevelInputEvent inputEvent) {
        int[] hats = state.ButtonBits;
        int[] extraAxes = state.ExtraAxes;
        int[] sliders = state.Sliders;
        int[] stickAxesC = state.StickAxesC;
        int[] stickAxesD = state.StickAxesD;
        byte* buffer = (byte*)((IntPtr)inputEvent._buffer).ToPointer();
        *(double*)(buffer + 4) = timestamp;
        // Button i goes into bit (i mod EventQueueBatch) of int word (i / EventQueueBatch). A word
        // is stored only when bit reaches EventQueueBatch, after which the bit accumulator and bit
        // index start over.
        int bits = 0;
        int word = 0;
        int bit = 0;
        int i;
        for (i = 0; i < EventQueueSize; i++) {
          if (state.ButtonStates[i]) {
            bits |= 1 << bit;
          }
          bit++;
          if (bit == EventQueueBatch) {
            ((int*)(buffer + inputEvent.byteIndex_buttonsStart))[word] = bits;
            bit = 0;
            bits = 0;
            word++;
          }
        }
        // Axes are written as consecutive floats, so this sequence defines the buffer layout.
        // Inserting or reordering a line shifts every later axis slot.
        float* axis = (float*)(buffer + inputEvent.byteIndex_axesStart);
        for (i = 0; i < 2; i++) {
          *axis++ = NormalizeAxis(extraAxes[i]);
        }
        *axis++ = NormalizeAxis(state.AxisOne);
        *axis++ = NormalizeAxis(state.Accel);
        *axis++ = NormalizeAxis(state.AxisThree);
        *axis++ = NormalizeAxis(state.AxisFour);
        *axis++ = NormalizeAxis(state.AxisFive);
        *axis++ = NormalizeAxis(state.AxisSix);
        *axis++ = NormalizeAxis(state.AxisSeven);
        *axis++ = NormalizeAxis(state.AxisEight);
        *axis++ = NormalizeAxis(state.AxisNine);
        // Two slider values are written between AxisNine and AxisTen.
        for (i = 0; i < 2; i++) {
          *axis++ = NormalizeAxis(sliders[i]);
        }
        *axis++ = NormalizeAxis(state.AxisTen);
        *axis++ = NormalizeAxis(state.AxisEleven);
        *axis++ = NormalizeAxis(state.AxisTwelve);
        *axis++ = NormalizeAxis(state.AxisThirteen);
        *axis++ = NormalizeAxis(state.AxisFourteen);
        *axis++ = NormalizeAxis(state.AxisFifteen);
        for (i = 0; i < 2; i++) {
          *axis++ = NormalizeAxis(stickAxesC[i]);
        }
        *axis++ = NormalizeAxis(state.AxisSixteen);
        *axis++ = NormalizeAxis(state.AxisSeventeen);
        *axis++ = NormalizeAxis(state.AxisEighteen);
        for (i = 0; i < 2; i++) {
          *axis++ = NormalizeAxis(stickAxesD[i]);
        }
        *axis++ = NormalizeAxis(state.AxisNineteen);
        *axis++ = NormalizeAxis(state.AxisTwenty);
        *axis++ = NormalizeAxis(state.AxisTwentyOne);
        *axis++ = NormalizeAxis(state.AxisTwentyTwo);
        *axis++ = NormalizeAxis(state.AxisTwentyThree);
        *axis++ = NormalizeAxis(state.AxisTwentyFour);
        // The first two entries of ButtonBits are copied as raw ints, without NormalizeAxis, into
        // the hat area.
        int* hat = (int*)(buffer + inputEvent.byteIndex_hatsStart);
        for (i = 0; i < 2; i++) {
          *hat++ = hats[i];
        }
      }
    }
  }
  /// <summary>
  /// Rescales raw axis readings into a fixed ±65535 range. It also clears its output when no primed
  /// input has arrived before the window plus timeout has passed.
  /// </summary>
  private class AxisFilter {
    private AxisState currentState;
    private InputState timedStates;
    private int axisMin;
    private int axisMax;
    private int axisZero;
    private float axisTimeout;
    public AxisState CurrentState {
      get {
        return currentState;
      }
    }
    /// <summary>
    /// Returns null instead of throwing when either argument is null.
    /// </summary>
    public static AxisFilter Create(AxisFilter source, AxisState state) {
      if (source == null || state == null) {
        return null;
      }
      return new AxisFilter(source, state);
    }
    public AxisFilter(AxisState state, int axisMin, int axisMax, int axisZero, float eventTimeout) : this(axisMin, axisMax, axisZero, eventTimeout) {
      timedStates = new InputState(state);
      currentState = new AxisState();
    }
    /// <summary>
    /// The chained constructor builds a new InputState and currentState first, so CopyFrom has
    /// targets to copy into.
    /// </summary>
    private AxisFilter(AxisFilter source, AxisState state) : this(state, source.axisMin, source.axisMax, source.axisZero, source.axisTimeout) {
      CopyFrom(source);
    }
    private AxisFilter(int axisMin, int axisMax, int axisZero, float axisTimeout) {
      this.axisMin = axisMin;
      this.axisMax = axisMax;
      this.axisZero = axisZero;
      this.axisTimeout = axisTimeout;
    }
    public void Process2(double currentTime) {
      timedStates.ComputeDelta(currentTime);
      // Until the InputState is primed, earlier output is kept. It is reset only once currentTime
      // reaches WindowLength + axisTimeout. For example, a window of 0.5 and a timeout of 2 start
      // resetting at time 2.5.
      if (!timedStates.IsPrimed) {
        if (currentTime >= timedStates.WindowLength + axisTimeout) {
          currentState.Reset();
        }
        return;
      }
      // Axis values come from the delta state (Previous), while button states come from the live
      // state (Latest).
      AxisState previous = timedStates.Previous;
      AxisState latest = timedStates.Latest;
      currentState.AxisTwentyTwo = RescaleAxis(previous.AxisTwentyTwo);
      currentState.AxisTwentyThree = RescaleAxis(previous.AxisTwentyThree);
      currentState.AxisTwentyFour = RescaleAxis(previous.AxisTwentyFour);
      currentState.AxisThirteen = RescaleAxis(previous.AxisThirteen);
      currentState.AxisFourteen = RescaleAxis(previous.AxisFourteen);
      currentState.AxisFifteen = RescaleAxis(previous.AxisFifteen);
      int i;
      // Each loop is bounded by the length of currentState's array, so the matching array in
      // previous must be at least that long.
      for (i = 0; i < currentState.StickAxesC.Length; i++) {
        currentState.StickAxesC[i] = RescaleAxis(previous.StickAxesC[i]);
      }
      // ButtonBits are rescaled here like axes. WriteToLowLevelEvent, by contrast, copies them
      // unchanged.
      for (i = 0; i < currentState.ButtonBits.Length; i++) {
        currentState.ButtonBits[i] = RescaleAxis(previous.ButtonBits[i]);
      }
      for (i = 0; i < currentState.ButtonStates.Length; i++) {
        currentState.ButtonStates[i] = latest.ButtonStates[i];
      }
      currentState.AxisNineteen = RescaleAxis(previous.AxisNineteen);
      currentState.AxisTwenty = RescaleAxis(previous.AxisTwenty);
      currentState.AxisTwentyOne = RescaleAxis(previous.AxisTwentyOne);
      currentState.AxisSeven = RescaleAxis(previous.AxisSeven);
      currentState.AxisEight = RescaleAxis(previous.AxisEight);
      currentState.AxisNine = RescaleAxis(previous.AxisNine);
      for (i = 0; i < currentState.StickAxesD.Length; i++) {
        currentState.StickAxesD[i] = RescaleAxis(previous.StickAxesD[i]);
      }
      currentState.AxisOne = RescaleAxis(previous.AxisOne);
      currentState.Accel = RescaleAxis(previous.Accel);
      currentState.AxisThree = RescaleAxis(previous.AxisThree);
      currentState.AxisFour = RescaleAxis(previous.AxisFour);
      currentState.AxisFive = RescaleAxis(previous.AxisFive);
      currentState.AxisSix = RescaleAxis(previous.AxisSix);
      for (i = 0; i < currentState.ExtraAxes.Length; i++) {
        currentState.ExtraAxes[i] = RescaleAxis(previous.ExtraAxes[i]);
      }
      currentState.AxisTen = RescaleAxis(previous.AxisTen);
      currentState.AxisEleven = RescaleAxis(previous.AxisEleven);
      currentState.AxisTwelve = RescaleAxis(previous.AxisTwelve);
      currentState.AxisSixteen = RescaleAxis(previous.AxisSixteen);
      currentState.AxisSeventeen = RescaleAxis(previous.AxisSeventeen);
      currentState.AxisEighteen = RescaleAxis(previous.AxisEighteen);
      for (i = 0; i < currentState.Sliders.Length; i++) {
        currentState.Sliders[i] = RescaleAxis(previous.Sliders[i]);
      }
    }
    /// <summary>
    /// Copies both states and all range settings, so this filter then processes input the same way
    /// as source.
    /// </summary>
    public void CopyFrom(AxisFilter source) {
      currentState.CopyFrom(source.currentState);
      timedStates.CopyFrom(source.timedStates);
      axisMin = source.axisMin;
      axisMax = source.axisMax;
      axisZero = source.axisZero;
      axisTimeout = source.axisTimeout;
    }
    /// <summary>
    /// Maps the configured raw range onto -65535..65535, so axisMin maps to -65535 and axisMax to
    /// 65535.
    /// </summary>
    private int RescaleAxis(int value) {
      return MathTools.ValueInNewRange(value, axisMin, axisMax, -65535, 65535);
    }
  }
  private partial class InputState {
    /// <summary>
    /// current is the caller's live state, delta is what Previous exposes, and anyChanged gates
    /// IsPrimed.
    /// </summary>
    private double DeltaTime;
    private AxisState current;
    private AxisState pendingState;
    private AxisState delta;
    private bool anyChanged;
    private double bufferWindow;
    public AxisState Latest {
      get {
        return current;
      }
    }
    public AxisState Previous {
      get {
        return delta;
      }
    }
    public bool IsPrimed {
      get {
        return anyChanged;
      }
    }
    public double WindowLength {
      get {
        return bufferWindow;
      }
    }
    /// <summary>
    /// Keeps a reference to sourceState rather than a copy, so Latest reflects later changes the
    /// caller makes to it. The pending and delta states start as fresh instances.
    /// </summary>
    public InputState(AxisState sourceState) {
      current = sourceState;
      pendingState = new AxisState();
      delta = new AxisState();
    }
  }
}
