/*
 * Turns raw device readings into a calibrated state and packs a state into a low-level input event
 * buffer. AxisCalibrator wraps a source AxisStateBuffer in an InputStateDelta. Each Update2 call
 * advances that delta with the current time. When the delta is ready, Update2 rescales its pending
 * values into calibratedState using the stored min and max bounds; when it has not been ready for
 * longer than the timeout, it clears calibratedState. ButtonEventProcessor.WriteToEvent packs a
 * state's button flags into int words, then writes a fixed sequence of normalized floats and raw
 * button words at byte offsets taken from the event. Create clones a calibrator onto another state
 * buffer, carrying over its bounds and buffered contents.
 */
using Rewired;
using Rewired.Utils;
using System;
using UnityEngine;

internal partial class DirectInputManager : PlatformInputManager, IDirectInputManager
{
   private class AxisCalibrator
   {
      /// <summary>
      /// Output of Update2, exposed through CalibratedState; the same instance is overwritten in
      /// place on each update, so callers holding the reference see the new values without fetching
      /// it again.
      /// </summary>
      private AxisStateBuffer calibratedState;

      /// <summary>
      /// Wraps the state handed to the constructor; Update2 reads axis values from its pending
      /// state and button flags from its current state.
      /// </summary>
      private InputStateDelta stateBuffer;

      /// <summary>
      /// Input bounds passed to ValueInNewRange by ScaleValue; the output range there is fixed at
      /// -65535 to 65535.
      /// </summary>
      private int axisMin;

      private int axisMax;

      private int axisZero;

      /// <summary>
      /// Seconds past ElapsedTime that Update2 tolerates, while the delta is not ready, before it
      /// clears calibratedState.
      /// </summary>
      private float axisTimeout;

      public AxisStateBuffer CalibratedState
      {
         get
         {
            return this.calibratedState;
         }
      }

      /// <summary>
      /// Returns null instead of throwing when either argument is null; otherwise clones source
      /// onto the given state buffer.
      /// </summary>
      public static AxisCalibrator Create(AxisCalibrator source, AxisStateBuffer state)
      {
         if (source == null || state == null)
         {
            return null;
         }
         return new AxisCalibrator(source, state);
      }

      /// <summary>
      /// The state is kept by reference inside a new InputStateDelta, so later changes to that
      /// buffer feed the next Update2; calibratedState starts as a fresh buffer.
      /// </summary>
      public AxisCalibrator(AxisStateBuffer state, int axisMin, int axisMax, int axisZero, float eventTimeout)
         : this(axisMin, axisMax, axisZero, eventTimeout)
      {
         this.stateBuffer = new DirectInputManager.InputStateDelta(state);
         this.calibratedState = new AxisStateBuffer();
      }

      /// <summary>
      /// Chaining to the public constructor first builds new buffers around state; CopyFrom then
      /// overwrites their contents with source's, so the clone starts from source's last calibrated
      /// output and delta history.
      /// </summary>
      private AxisCalibrator(AxisCalibrator source, AxisStateBuffer state)
         : this(state, source.axisMin, source.axisMax, source.axisZero, source.axisTimeout)
      {
         this.CopyFrom(source);
      }

      private AxisCalibrator(int axisMin, int axisMax, int axisZero, float axisTimeout)
      {
         this.axisMin = axisMin;
         this.axisMax = axisMax;
         this.axisZero = axisZero;
         this.axisTimeout = axisTimeout;
      }

      /// <summary>
      /// The delta buffer compares the given time against ElapsedTime. Example: with ElapsedTime
      /// 10.0 and axisTimeout 0.5, a call at 10.4 with no ready delta keeps the previous calibrated
      /// values, while a call at 10.5 resets them.
      /// </summary>
      public void Update2(float currentTime)
      {
         // The delta is advanced before IsReady is read, so readiness reflects the time passed to
         // this call.
         this.stateBuffer.ComputeDelta(currentTime);

         if (!this.stateBuffer.IsReady)
         {
            if (currentTime >= this.stateBuffer.ElapsedTime + this.axisTimeout)
            {
               this.calibratedState.Reset();
            }
            return;
         }

         // Axis values come from the pending state, while the button on/off flags below come from
         // the current state.
         AxisStateBuffer pendingState = this.stateBuffer.PendingState;
         AxisStateBuffer currentState = this.stateBuffer.CurrentState;

         calibratedState.PrimaryAxisW = ScaleValue(pendingState.PrimaryAxisW);
         calibratedState.SecondaryAxisX = ScaleValue(pendingState.SecondaryAxisX);
         calibratedState.SecondaryAxisY = ScaleValue(pendingState.SecondaryAxisY);
         calibratedState.AuxAxisX = ScaleValue(pendingState.AuxAxisX);
         calibratedState.AuxAxisY = ScaleValue(pendingState.AuxAxisY);
         calibratedState.AuxAxisZ = ScaleValue(pendingState.AuxAxisZ);
         // Each loop runs to the length of calibratedState's array, so the matching array in
         // pendingState or currentState must be at least as long.
         for (int i = 0; i < calibratedState.AxisValues.Length; i++)
         {
            calibratedState.AxisValues[i] = ScaleValue(pendingState.AxisValues[i]);
         }
         for (int i2 = 0; i2 < calibratedState.ButtonWords.Length; i2++)
         {
            calibratedState.ButtonWords[i2] = ScaleValue(pendingState.ButtonWords[i2]);
         }
         // Button flags are booleans and are copied as they are, with no scaling.
         for (int l = 0; l < calibratedState.ButtonStates.Length; l++)
         {
            calibratedState.ButtonStates[l] = currentState.ButtonStates[l];
         }
         calibratedState.PrimaryAxisX = ScaleValue(pendingState.PrimaryAxisX);
         calibratedState.PrimaryAxisY = ScaleValue(pendingState.PrimaryAxisY);
         calibratedState.PrimaryAxisZ = ScaleValue(pendingState.PrimaryAxisZ);
         calibratedState.ExtraAxisX = ScaleValue(pendingState.ExtraAxisX);
         calibratedState.ExtraAxisY = ScaleValue(pendingState.ExtraAxisY);
         calibratedState.ExtraAxisZ = ScaleValue(pendingState.ExtraAxisZ);
         for (int j = 0; j < calibratedState.HatValues.Length; j++)
         {
            calibratedState.HatValues[j] = ScaleValue(pendingState.HatValues[j]);
         }
         calibratedState.GyroX = ScaleValue(pendingState.GyroX);
         calibratedState.GyroY = ScaleValue(pendingState.GyroY);
         calibratedState.GyroZ = ScaleValue(pendingState.GyroZ);
         calibratedState.GyroW = ScaleValue(pendingState.GyroW);
         calibratedState.AccelX = ScaleValue(pendingState.AccelX);
         calibratedState.AccelY = ScaleValue(pendingState.AccelY);
         for (int num = 0; num < calibratedState.MotionValues.Length; num++)
         {
            calibratedState.MotionValues[num] = ScaleValue(pendingState.MotionValues[num]);
         }
         calibratedState.Slider0 = ScaleValue(pendingState.Slider0);
         calibratedState.Slider1 = ScaleValue(pendingState.Slider1);
         calibratedState.Slider2 = ScaleValue(pendingState.Slider2);
         calibratedState.Slider3 = ScaleValue(pendingState.Slider3);
         calibratedState.Slider4 = ScaleValue(pendingState.Slider4);
         calibratedState.Slider5 = ScaleValue(pendingState.Slider5);
         for (int k = 0; k < calibratedState.SliderValues.Length; k++)
         {
            calibratedState.SliderValues[k] = ScaleValue(pendingState.SliderValues[k]);
         }
      }

      /// <summary>
      /// Source must not be null; each buffer's contents are copied through that buffer's own
      /// CopyFrom, and the bounds and timeout are taken over as well.
      /// </summary>
      public void CopyFrom(AxisCalibrator source)
      {
         this.calibratedState.CopyFrom(source.calibratedState);
         this.stateBuffer.CopyFrom(source.stateBuffer);
         this.axisMin = source.axisMin;
         this.axisMax = source.axisMax;
         this.axisZero = source.axisZero;
         this.axisTimeout = source.axisTimeout;
      }

      /// <summary>
      /// Hands the raw value, this calibrator's min and max, and the fixed target range
      /// -65535..65535 to ValueInNewRange; axisZero plays no part here.
      /// </summary>
      private int ScaleValue(int value)
      {
         return MathTools.ValueInNewRange(value, this.axisMin, this.axisMax, -65535, 65535);
      }
   }

   private partial class InputStateDelta
   {
      private float InputValue;

      private AxisStateBuffer CurrentState2;

      private AxisStateBuffer PreviousState;

      private AxisStateBuffer DeltaState;

      private bool HasChanges;

      private float PendingValue;

      /// <summary>
      /// Returns the buffer given to the constructor itself, not a copy.
      /// </summary>
      public AxisStateBuffer CurrentState
      {
         get
         {
            return this.CurrentState2;
         }
      }

      public AxisStateBuffer PendingState
      {
         get
         {
            return this.DeltaState;
         }
      }

      public bool IsReady
      {
         get
         {
            return this.HasChanges;
         }
      }

      public float ElapsedTime
      {
         get
         {
            return this.PendingValue;
         }
      }

      /// <summary>
      /// Keeps a reference to sourceState and allocates separate buffers for the previous and delta
      /// states, so neither of them aliases the source.
      /// </summary>
      public InputStateDelta(AxisStateBuffer sourceState)
      {
         this.CurrentState2 = sourceState;
         this.PreviousState = new AxisStateBuffer();
         this.DeltaState = new AxisStateBuffer();
      }
   }

   private partial class DataUpdaterSource : IDisposable
   {
      public partial class ButtonEventProcessor
      {
         /// <summary>
         /// Writes into the unmanaged memory at inputEvent._buffer, so that buffer must be large
         /// enough for every offset used: the timestamp at byte 4, button words from
         /// byteIndex_buttonsStart, 32 floats from byteIndex_axesStart and two ints from
         /// byteIndex_hatsStart.
         /// </summary>
         public unsafe static void WriteToEvent(AxisStateBuffer state, float timestamp, LowLevelInputEvent inputEvent)
         {
            int[] buttonWords = state.ButtonWords;
            int[] motionValues = state.MotionValues;
            int[] sliderValues = state.SliderValues;
            int[] axisValues = state.AxisValues;
            int[] hatValues = state.HatValues;
            *(float*)((byte*)(void*)inputEvent._buffer + 4) = timestamp;
            // num collects the bits of the current word, num2 counts the words written so far, and
            // num3 is the bit position within the current word.
            int num = 0;
            int num2 = 0;
            int num3 = 0;
            int i = 0;
            // Each of the EventQueueSize button flags sets one bit; once AxisSlotCount bits are
            // collected, the word is stored and the counters restart. If AxisSlotCount were 32,
            // set flags 0 and 33 would give word 0 = 1 and word 1 = 2. Only complete groups are
            // stored, so flags after the last full group are not written.
            while (i < EventQueueSize)
            {
               if (state.ButtonStates[i])
               {
                  num |= 1 << num3;
               }
               num3++;
               if (num3 == AxisSlotCount)
               {
                  *(int*)((byte*)(void*)inputEvent._buffer + inputEvent.byteIndex_buttonsStart + num2 * 4) = num;
                  num3 = 0;
                  num = 0;
                  num2++;
               }
               i++;
            }
            // Floats are written back to back in a fixed order; moving or dropping any line shifts
            // every later axis slot in the event.
            float* ptr = (float*)((byte*)(void*)inputEvent._buffer + inputEvent.byteIndex_axesStart);
            int j = 0;
            // Only the first two entries of motionValues, sliderValues, axisValues, hatValues and
            // buttonWords are read, so each of these arrays needs at least two elements.
            while (j < 2)
            {
               *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(motionValues[j]);
               ptr += 1;
               j++;
            }

            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.GyroX);
            ptr += 1;
            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.GyroY);
            ptr += 1;
            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.GyroZ);
            ptr += 1;
            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.GyroW);
            ptr += 1;
            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.AccelX);
            ptr += 1;
            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.AccelY);
            ptr += 1;
            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.ExtraAxisX);
            ptr += 1;
            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.ExtraAxisY);
            ptr += 1;
            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.ExtraAxisZ);
            ptr += 1;
            int k = 0;
            while (k < 2)
            {
               *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(sliderValues[k]);
               ptr += 1;
               k++;
            }

            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.Slider0);
            ptr += 1;
            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.Slider1);
            ptr += 1;
            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.Slider2);
            ptr += 1;
            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.AuxAxisX);
            ptr += 1;
            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.AuxAxisY);
            ptr += 1;
            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.AuxAxisZ);
            ptr += 1;
            int l = 0;
            while (l < 2)
            {
               *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(axisValues[l]);
               ptr += 1;
               l++;
            }

            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.Slider3);
            ptr += 1;
            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.Slider4);
            ptr += 1;
            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.Slider5);
            ptr += 1;
            int m = 0;
            while (m < 2)
            {
               *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(hatValues[m]);
               ptr += 1;
               m++;
            }

            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.PrimaryAxisX);
            ptr += 1;
            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.PrimaryAxisY);
            ptr += 1;
            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.PrimaryAxisZ);
            ptr += 1;
            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.PrimaryAxisW);
            ptr += 1;
            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.SecondaryAxisX);
            ptr += 1;
            *ptr = DirectInputManager.DataUpdaterSource.NormalizeAxis(state.SecondaryAxisY);
            ptr += 1;

            // Button words are written as raw ints, without NormalizeAxis, at the hats offset
            // rather than after the floats.
            int* ptr2 = (int*)((byte*)(void*)inputEvent._buffer + inputEvent.byteIndex_hatsStart);
            for (int n = 0; n < 2; n++)
            {
               *ptr2 = buttonWords[n];
               ptr2 += 1;
            }
         }
      }
   }
}
