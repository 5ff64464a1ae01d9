/*
 * Holds one snapshot of a device's input state: 128 button flags, four hat values and a set of
 * float axes, some as single fields and some as small arrays. ReadFromEvent fills the snapshot
 * from a low-level event's unmanaged buffer. ResetState sets every field and array element back to
 * zero or false. CopyFrom copies another buffer value by value into this buffer's own arrays. The
 * class keeps no state beyond these fields and does no locking.
 */
using System;

internal partial class DirectInputManager : Rewired.PlatformInputManager, IPlatformInput
{
	private partial class ButtonInputChannel : IDisposable
	{
		public partial class ButtonStateBuffer
		{
			public float LeftStickX2;

			public float LeftStickY;

			public float RightStickX;

			public float LeftStickX;

			public float DPadX;

			public float DPadY;

			/// <summary>
			/// ExtraAxes is the only array here that is not readonly; ResetState and CopyFrom walk
			/// whatever array it holds at the time, using that array's Length.
			/// </summary>
			public float[] ExtraAxes = new float[2];

			public readonly int[] HatValues = new int[4];

			/// <summary>
			/// One flag per button, 128 in all, matching the four 32-bit words that ReadFromEvent
			/// unpacks.
			/// </summary>
			public readonly bool[] ButtonStates = new bool[128];

			public float PointerX;

			public float PointerY;

			public float ScrollX;

			public float ScrollY;

			public float DPadUp;

			public float DPadDown;

			public readonly float[] SliderValues = new float[2];

			public float AccelX;

			public float AccelY;

			public float AccelZ;

			public float Axis4;

			public float Axis5;

			public float Axis6;

			public readonly float[] TouchAxes = new float[2];

			public float Axis7;

			public float Axis8;

			public float Axis9;

			public float Axis10;

			public float Axis11;

			public float Axis12;

			public readonly float[] MotionValues = new float[2];

			/// <summary>
			/// Sets every scalar to zero and every array element to zero or false; the array
			/// instances themselves are kept rather than reallocated.
			/// </summary>
			public void ResetState()
			{
				LeftStickX2 = 0f;
				LeftStickY = 0f;
				RightStickX = 0f;
				LeftStickX = 0f;
				DPadX = 0f;
				DPadY = 0f;
				for (int i = 0; i < ExtraAxes.Length; i++)
				{
					ExtraAxes[i] = 0f;
				}
				for (int i = 0; i < HatValues.Length; i++)
				{
					HatValues[i] = 0;
				}
				for (int i = 0; i < ButtonStates.Length; i++)
				{
					ButtonStates[i] = false;
				}
				PointerX = 0f;
				PointerY = 0f;
				ScrollX = 0f;
				ScrollY = 0f;
				DPadUp = 0f;
				DPadDown = 0f;
				for (int i = 0; i < SliderValues.Length; i++)
				{
					SliderValues[i] = 0f;
				}
				AccelX = 0f;
				AccelY = 0f;
				AccelZ = 0f;
				Axis4 = 0f;
				Axis5 = 0f;
				Axis6 = 0f;
				for (int i = 0; i < TouchAxes.Length; i++)
				{
					TouchAxes[i] = 0f;
				}
				Axis7 = 0f;
				Axis8 = 0f;
				Axis9 = 0f;
				Axis10 = 0f;
				Axis11 = 0f;
				Axis12 = 0f;
				for (int i = 0; i < MotionValues.Length; i++)
				{
					MotionValues[i] = 0f;
				}
			}

			/// <summary>
			/// Copies values into this buffer's existing arrays instead of taking the source's
			/// array references. Each loop runs to this buffer's array length, so every source
			/// array must be at least that long.
			/// </summary>
			public void CopyFrom(ButtonStateBuffer source)
			{
				LeftStickX2 = source.LeftStickX2;
				LeftStickY = source.LeftStickY;
				RightStickX = source.RightStickX;
				LeftStickX = source.LeftStickX;
				DPadX = source.DPadX;
				DPadY = source.DPadY;
				for (int i = 0; i < ExtraAxes.Length; i++)
				{
					ExtraAxes[i] = source.ExtraAxes[i];
				}
				for (int i = 0; i < HatValues.Length; i++)
				{
					HatValues[i] = source.HatValues[i];
				}
				for (int i = 0; i < ButtonStates.Length; i++)
				{
					ButtonStates[i] = source.ButtonStates[i];
				}
				PointerX = source.PointerX;
				PointerY = source.PointerY;
				ScrollX = source.ScrollX;
				ScrollY = source.ScrollY;
				DPadUp = source.DPadUp;
				DPadDown = source.DPadDown;
				for (int i = 0; i < SliderValues.Length; i++)
				{
					SliderValues[i] = source.SliderValues[i];
				}
				AccelX = source.AccelX;
				AccelY = source.AccelY;
				AccelZ = source.AccelZ;
				Axis4 = source.Axis4;
				Axis5 = source.Axis5;
				Axis6 = source.Axis6;
				for (int i = 0; i < TouchAxes.Length; i++)
				{
					TouchAxes[i] = source.TouchAxes[i];
				}
				Axis7 = source.Axis7;
				Axis8 = source.Axis8;
				Axis9 = source.Axis9;
				Axis10 = source.Axis10;
				Axis11 = source.Axis11;
				Axis12 = source.Axis12;
				for (int i = 0; i < MotionValues.Length; i++)
				{
					MotionValues[i] = source.MotionValues[i];
				}
			}

			/// <summary>
			/// Reads raw event data through pointers at the byte offsets the event supplies for
			/// buttons, axes and hats. Nothing is bounds-checked, so from those offsets the buffer
			/// must hold 16 bytes of button words, 32 floats and 2 hat ints.
			/// </summary>
			public unsafe void ReadFromEvent(ref Rewired.LowLevelInputEvent inputEvent)
			{
				byte* buffer = (byte*)((IntPtr)inputEvent._buffer).ToPointer();

				int* buttons = (int*)(buffer + inputEvent.byteIndex_buttonsStart);
				// Bit b of word w maps to button w*32+b. For example, bit 3 of word 1 (mask 8)
				// sets ButtonStates[35]. For bit 31 the mask 1 << 31 is negative, but the nonzero
				// test still reads it correctly.
				for (int word = 0; word < 4; word++)
				{
					int bits = buttons[word];
					for (int bit = 0; bit < 32; bit++)
					{
						ButtonStates[word * 32 + bit] = (bits & (1 << bit)) != 0;
					}
				}

				// The axes are one packed run of 32 floats read in the fixed order below, which
				// differs from the field declaration order. Moving any of these lines changes
				// which value lands in which field.
				float* axes = (float*)(buffer + inputEvent.byteIndex_axesStart);
				for (int i = 0; i < 2; i++)
				{
					TouchAxes[i] = *axes++;
				}
				AccelX = *axes++;
				AccelY = *axes++;
				AccelZ = *axes++;
				Axis4 = *axes++;
				Axis5 = *axes++;
				Axis6 = *axes++;
				ScrollY = *axes++;
				DPadUp = *axes++;
				DPadDown = *axes++;
				for (int i = 0; i < 2; i++)
				{
					MotionValues[i] = *axes++;
				}
				Axis7 = *axes++;
				Axis8 = *axes++;
				Axis9 = *axes++;
				LeftStickX = *axes++;
				DPadX = *axes++;
				DPadY = *axes++;
				for (int i = 0; i < 2; i++)
				{
					ExtraAxes[i] = *axes++;
				}
				Axis10 = *axes++;
				Axis11 = *axes++;
				Axis12 = *axes++;
				for (int i = 0; i < 2; i++)
				{
					SliderValues[i] = *axes++;
				}
				PointerX = *axes++;
				PointerY = *axes++;
				ScrollX = *axes++;
				LeftStickX2 = *axes++;
				LeftStickY = *axes++;
				RightStickX = *axes++;

				// Only the first two hat entries are read; HatValues[2] and HatValues[3] keep
				// whatever they held before.
				int* hats = (int*)(buffer + inputEvent.byteIndex_hatsStart);
				for (int i = 0; i < 2; i++)
				{
					HatValues[i] = *hats++;
				}
			}
		}
	}
}
