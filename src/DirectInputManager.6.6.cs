/*
 * Holds one decoded joystick input state: named float axes, 128 button flags and small fixed-size
 * arrays for grouped values. ReadEvent fills it by reading raw button bits, a run of floats and
 * two ints directly from a low-level input event's buffer, at byte offsets the event supplies.
 * Reset zeroes every value in place, and CopyFrom overwrites this instance from another snapshot.
 * Both reuse the arrays made in the constructor, so nothing is allocated after construction.
 */
using System;

internal partial class DirectInputManager : Rewired.PlatformInputManager, IJoystickInputManager
{
	private partial class ButtonStateCache : IDisposable
	{
		public partial class ButtonSnapshot
		{
			public float AxisA;

			public float AxisB;

			public float AxisC;

			public float AxisD;

			public float AxisE;

			public float AxisF;

			/// <summary>
			/// Unlike the other arrays this one is not readonly, so assigning a new array changes
			/// the length that Reset and CopyFrom loop over.
			/// </summary>
			public float[] StickValues;

			public readonly int[] ButtonWords;

			public readonly bool[] ButtonStates;

			public float TriggerLeft;

			public float AxisThreeY;

			public float AxisFourX;

			public float AxisFourY;

			public float AxisFiveX;

			public float AxisFiveY;

			public readonly float[] ShoulderAxes;

			public float AxisSixX;

			public float AxisSixY;

			public float AxisSixZ;

			public float AxisSevenX;

			public float AxisSevenY;

			public float AxisSevenZ;

			public readonly float[] BallValues;

			public float AxisEightX;

			public float AxisEightY;

			public float AxisNineX;

			public float AccelX;

			public float AccelY;

			public float AccelZ;

			public readonly float[] HatValues;

			/// <summary>
			/// ButtonStates gets 128 entries because ReadEvent unpacks 4 words of 32 bits each.
			/// </summary>
			public ButtonSnapshot()
			{
				StickValues = new float[2];
				ButtonWords = new int[4];
				ButtonStates = new bool[128];
				ShoulderAxes = new float[2];
				BallValues = new float[2];
				HatValues = new float[2];
			}

			/// <summary>
			/// Every value is cleared in place without reallocating, so any reference held to one
			/// of these arrays stays valid.
			/// </summary>
			public void Reset()
			{
				AxisA = 0f;
				AxisB = 0f;
				AxisC = 0f;
				AxisD = 0f;
				AxisE = 0f;
				AxisF = 0f;
				for (int i = 0; i < StickValues.Length; i++)
				{
					StickValues[i] = 0f;
				}
				for (int i = 0; i < ButtonWords.Length; i++)
				{
					ButtonWords[i] = 0;
				}
				for (int i = 0; i < ButtonStates.Length; i++)
				{
					ButtonStates[i] = false;
				}
				TriggerLeft = 0f;
				AxisThreeY = 0f;
				AxisFourX = 0f;
				AxisFourY = 0f;
				AxisFiveX = 0f;
				AxisFiveY = 0f;
				for (int i = 0; i < ShoulderAxes.Length; i++)
				{
					ShoulderAxes[i] = 0f;
				}
				AxisSixX = 0f;
				AxisSixY = 0f;
				AxisSixZ = 0f;
				AxisSevenX = 0f;
				AxisSevenY = 0f;
				AxisSevenZ = 0f;
				for (int i = 0; i < BallValues.Length; i++)
				{
					BallValues[i] = 0f;
				}
				AxisEightX = 0f;
				AxisEightY = 0f;
				AxisNineX = 0f;
				AccelX = 0f;
				AccelY = 0f;
				AccelZ = 0f;
				for (int i = 0; i < HatValues.Length; i++)
				{
					HatValues[i] = 0f;
				}
			}

			/// <summary>
			/// Each loop is bounded by this instance's array lengths, so any source array shorter
			/// than the matching one here throws IndexOutOfRangeException. Elements are copied one
			/// by one, so the two snapshots never share an array.
			/// </summary>
			public void CopyFrom(ButtonSnapshot source)
			{
				AxisA = source.AxisA;
				AxisB = source.AxisB;
				AxisC = source.AxisC;
				AxisD = source.AxisD;
				AxisE = source.AxisE;
				AxisF = source.AxisF;
				for (int i = 0; i < StickValues.Length; i++)
				{
					StickValues[i] = source.StickValues[i];
				}
				for (int i = 0; i < ButtonWords.Length; i++)
				{
					ButtonWords[i] = source.ButtonWords[i];
				}
				for (int i = 0; i < ButtonStates.Length; i++)
				{
					ButtonStates[i] = source.ButtonStates[i];
				}
				TriggerLeft = source.TriggerLeft;
				AxisThreeY = source.AxisThreeY;
				AxisFourX = source.AxisFourX;
				AxisFourY = source.AxisFourY;
				AxisFiveX = source.AxisFiveX;
				AxisFiveY = source.AxisFiveY;
				for (int i = 0; i < ShoulderAxes.Length; i++)
				{
					ShoulderAxes[i] = source.ShoulderAxes[i];
				}
				AxisSixX = source.AxisSixX;
				AxisSixY = source.AxisSixY;
				AxisSixZ = source.AxisSixZ;
				AxisSevenX = source.AxisSevenX;
				AxisSevenY = source.AxisSevenY;
				AxisSevenZ = source.AxisSevenZ;
				for (int i = 0; i < BallValues.Length; i++)
				{
					BallValues[i] = source.BallValues[i];
				}
				AxisEightX = source.AxisEightX;
				AxisEightY = source.AxisEightY;
				AxisNineX = source.AxisNineX;
				AccelX = source.AccelX;
				AccelY = source.AccelY;
				AccelZ = source.AccelZ;
				for (int i = 0; i < HatValues.Length; i++)
				{
					HatValues[i] = source.HatValues[i];
				}
			}

			public unsafe void ReadEvent(ref Rewired.LowLevelInputEvent inputEvent)
			{
				// The raw pointer has no bounds check: the buffer must hold 4 ints at the buttons
				// offset, 32 floats at the axes offset and 2 ints at the hats offset.
				byte* buffer = (byte*)(void*)(IntPtr)inputEvent._buffer;

				for (int word = 0; word < 4; word++)
				{
					int bits = ((int*)(buffer + inputEvent.byteIndex_buttonsStart))[word];
					for (int bit = 0; bit < 32; bit++)
					{
						// The shift binds tighter than the mask. For example, if word 1 has bit 3
						// set, ButtonStates[35] becomes true, and bit 31 still tests correctly
						// even though 1 << 31 is negative.
						ButtonStates[word * 32 + bit] = (bits & 1 << bit) != 0;
					}
				}

				// The 32 floats are consumed in a fixed buffer order that differs from field
				// declaration order, so moving or removing one read shifts every later field onto
				// the wrong value.
				float* value = (float*)(buffer + inputEvent.byteIndex_axesStart);
				for (int i = 0; i < 2; i++)
				{
					BallValues[i] = *value++;
				}
				AxisSixX = *value++;
				AxisSixY = *value++;
				AxisSixZ = *value++;
				AxisSevenX = *value++;
				AxisSevenY = *value++;
				AxisSevenZ = *value++;
				AxisFourY = *value++;
				AxisFiveX = *value++;
				AxisFiveY = *value++;
				for (int i = 0; i < 2; i++)
				{
					HatValues[i] = *value++;
				}
				AxisEightX = *value++;
				AxisEightY = *value++;
				AxisNineX = *value++;
				AxisD = *value++;
				AxisE = *value++;
				AxisF = *value++;
				for (int i = 0; i < 2; i++)
				{
					StickValues[i] = *value++;
				}
				AccelX = *value++;
				AccelY = *value++;
				AccelZ = *value++;
				for (int i = 0; i < 2; i++)
				{
					ShoulderAxes[i] = *value++;
				}
				TriggerLeft = *value++;
				AxisThreeY = *value++;
				AxisFourX = *value++;
				AxisA = *value++;
				AxisB = *value++;
				// This is the last float in the run, so the pointer is not advanced.
				AxisC = *value;

				// Only ButtonWords[0] and [1] are filled from the hats offset; entries 2 and 3
				// keep whatever value they already had.
				int* hats = (int*)(buffer + inputEvent.byteIndex_hatsStart);
				for (int i = 0; i < 2; i++)
				{
					ButtonWords[i] = *hats++;
				}
			}
		}
	}
}
