/*
 * Holds one controller's input snapshot for the DirectInput joystick manager's button event
 * buffer: button flags, float axes and small fixed arrays. ReadEvent fills the snapshot by walking
 * a LowLevelInputEvent's raw byte buffer at three offsets. Reset zeroes every field, and CopyFrom
 * copies another snapshot field by field into this instance's existing arrays. The arrays are
 * created once in the constructor and reused, so none of these calls allocates.
 */
using System;
using Rewired;

internal partial class DirectInputJoystickManager : PlatformInputManager, IJoystickManager
{
	private partial class ButtonEventBuffer : IDisposable
	{
		public partial class ControllerState
		{
			/// <summary>
			/// Scalar axes. ReadEvent writes each one from a single float slot of the event's axis
			/// region, in an order that differs from this declaration order.
			/// </summary>
			public float LeftTrigger,
				PrimaryAxisY,
				LeftStickX,
				LeftStickY,
				RightStickX,
				RightStickY;
			public float[] StickAxes;
			/// <summary>
			/// Four ints, but ReadEvent fills only the first two, from the hats region. The last
			/// two keep whatever Reset or CopyFrom last put there.
			/// </summary>
			public readonly int[] ButtonWords;
			/// <summary>
			/// One flag per button bit: 4 words of 32 bits give 128 entries.
			/// </summary>
			public readonly bool[] ButtonStates;
			public float Dial,
				QuaternaryAxisY,
				Brake,
				Clutch,
				QuinaryAxisY,
				Handbrake;
			public readonly float[] HatValues;
			public float Pitch,
				Roll,
				SenaryAxisZ,
				SeptenaryAxisX,
				SeptenaryAxisY,
				SeptenaryAxisZ;
			public readonly float[] DpadAxes;
			public float Gas,
				OctonaryAxisY,
				Lift,
				NonaryAxisY,
				NonaryAxisZ,
				DenaryAxisX;
			public readonly float[] SampleValues;

			/// <summary>
			/// Every array is allocated here at a fixed size and then reused by Reset, CopyFrom and
			/// ReadEvent.
			/// </summary>
			public ControllerState()
			{
				StickAxes = new float[2];
				ButtonWords = new int[4];
				ButtonStates = new bool[128];
				HatValues = new float[2];
				DpadAxes = new float[2];
				SampleValues = new float[2];
			}

			/// <summary>
			/// Restores the state to all zeros and false without replacing any array.
			/// </summary>
			public void Reset()
			{
				LeftTrigger = 0f;
				PrimaryAxisY = 0f;
				LeftStickX = 0f;
				LeftStickY = 0f;
				RightStickX = 0f;
				RightStickY = 0f;
				for (int i = 0; i < StickAxes.Length; i++)
				{
					StickAxes[i] = 0f;
				}
				for (int j = 0; j < ButtonWords.Length; j++)
				{
					ButtonWords[j] = 0;
				}
				for (int k = 0; k < ButtonStates.Length; k++)
				{
					ButtonStates[k] = false;
				}
				Dial = 0f;
				QuaternaryAxisY = 0f;
				Brake = 0f;
				Clutch = 0f;
				QuinaryAxisY = 0f;
				Handbrake = 0f;
				for (int l = 0; l < HatValues.Length; l++)
				{
					HatValues[l] = 0f;
				}
				Pitch = 0f;
				Roll = 0f;
				SenaryAxisZ = 0f;
				SeptenaryAxisX = 0f;
				SeptenaryAxisY = 0f;
				SeptenaryAxisZ = 0f;
				for (int m = 0; m < DpadAxes.Length; m++)
				{
					DpadAxes[m] = 0f;
				}
				Gas = 0f;
				OctonaryAxisY = 0f;
				Lift = 0f;
				NonaryAxisY = 0f;
				NonaryAxisZ = 0f;
				DenaryAxisX = 0f;
				for (int n = 0; n < SampleValues.Length; n++)
				{
					SampleValues[n] = 0f;
				}
			}

			/// <summary>
			/// The loops use this instance's array lengths, so each source array must be at least
			/// as long. Two objects built by this constructor match exactly. Elements are copied
			/// one by one, so the two states never share arrays.
			/// </summary>
			public void CopyFrom(ControllerState i)
			{
				LeftTrigger = i.LeftTrigger;
				PrimaryAxisY = i.PrimaryAxisY;
				LeftStickX = i.LeftStickX;
				LeftStickY = i.LeftStickY;
				RightStickX = i.RightStickX;
				RightStickY = i.RightStickY;
				for (int j = 0; j < StickAxes.Length; j++)
				{
					StickAxes[j] = i.StickAxes[j];
				}
				for (int k = 0; k < ButtonWords.Length; k++)
				{
					ButtonWords[k] = i.ButtonWords[k];
				}
				for (int l = 0; l < ButtonStates.Length; l++)
				{
					ButtonStates[l] = i.ButtonStates[l];
				}
				Dial = i.Dial;
				QuaternaryAxisY = i.QuaternaryAxisY;
				Brake = i.Brake;
				Clutch = i.Clutch;
				QuinaryAxisY = i.QuinaryAxisY;
				Handbrake = i.Handbrake;
				for (int m = 0; m < HatValues.Length; m++)
				{
					HatValues[m] = i.HatValues[m];
				}
				Pitch = i.Pitch;
				Roll = i.Roll;
				SenaryAxisZ = i.SenaryAxisZ;
				SeptenaryAxisX = i.SeptenaryAxisX;
				SeptenaryAxisY = i.SeptenaryAxisY;
				SeptenaryAxisZ = i.SeptenaryAxisZ;
				for (int n = 0; n < DpadAxes.Length; n++)
				{
					DpadAxes[n] = i.DpadAxes[n];
				}
				Gas = i.Gas;
				OctonaryAxisY = i.OctonaryAxisY;
				Lift = i.Lift;
				NonaryAxisY = i.NonaryAxisY;
				NonaryAxisZ = i.NonaryAxisZ;
				DenaryAxisX = i.DenaryAxisX;
				for (int o = 0; o < SampleValues.Length; o++)
				{
					SampleValues[o] = i.SampleValues[o];
				}
			}

			/// <summary>
			/// Reads with no bounds checks, so the buffer must hold 16 bytes of button words at
			/// byteIndex_buttonsStart, 32 floats (128 bytes) at byteIndex_axesStart and 2 ints at
			/// byteIndex_hatsStart.
			/// </summary>
			public unsafe void ReadEvent(ref LowLevelInputEvent i)
			{
				byte* buffer = (byte*)(IntPtr)i._buffer;
				int* buttons = (int*)(buffer + i.byteIndex_buttonsStart);
				for (int num = 0; num < 4; num++)
				{
					int bits = buttons[num];
					for (int num3 = 0; num3 < 32; num3++)
					{
						// Bit num3 of word num maps to button num*32+num3. For example, bit 3 of
						// word 1 sets ButtonStates[35].
						ButtonStates[num * 32 + num3] = (bits & (1 << num3)) != 0;
					}
				}
				// Axes are read strictly in sequence, and each assignment advances ptr by one
				// float. Reordering or removing any step shifts every later axis into the wrong
				// field.
				float* ptr = (float*)(buffer + i.byteIndex_axesStart);
				for (int num4 = 0; num4 < 2; num4++)
				{
					DpadAxes[num4] = *ptr;
					ptr++;
				}
				Pitch = *ptr;
				ptr++;
				Roll = *ptr;
				ptr++;
				SenaryAxisZ = *ptr;
				ptr++;
				SeptenaryAxisX = *ptr;
				ptr++;
				SeptenaryAxisY = *ptr;
				ptr++;
				SeptenaryAxisZ = *ptr;
				ptr++;
				Clutch = *ptr;
				ptr++;
				QuinaryAxisY = *ptr;
				ptr++;
				Handbrake = *ptr;
				ptr++;
				for (int num5 = 0; num5 < 2; num5++)
				{
					SampleValues[num5] = *ptr;
					ptr++;
				}
				Gas = *ptr;
				ptr++;
				OctonaryAxisY = *ptr;
				ptr++;
				Lift = *ptr;
				ptr++;
				LeftStickY = *ptr;
				ptr++;
				RightStickX = *ptr;
				ptr++;
				RightStickY = *ptr;
				ptr++;
				for (int num6 = 0; num6 < 2; num6++)
				{
					StickAxes[num6] = *ptr;
					ptr++;
				}
				NonaryAxisY = *ptr;
				ptr++;
				NonaryAxisZ = *ptr;
				ptr++;
				DenaryAxisX = *ptr;
				ptr++;
				for (int num7 = 0; num7 < 2; num7++)
				{
					HatValues[num7] = *ptr;
					ptr++;
				}
				Dial = *ptr;
				ptr++;
				QuaternaryAxisY = *ptr;
				ptr++;
				Brake = *ptr;
				ptr++;
				LeftTrigger = *ptr;
				ptr++;
				PrimaryAxisY = *ptr;
				ptr++;
				LeftStickX = *ptr;
				ptr++;
				// A separate region: its two ints go into ButtonWords[0] and ButtonWords[1].
				int* ptr2 = (int*)(buffer + i.byteIndex_hatsStart);
				for (int num8 = 0; num8 < 2; num8++)
				{
					ButtonWords[num8] = *ptr2;
					ptr2++;
				}
			}
		}
	}
}
