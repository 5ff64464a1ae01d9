/*
 * Supplies the DirectInput joystick entry with helpers that turn hat angles into button presses or
 * axis values, read custom-calculation sources, and describe the device to the bridged controller,
 * plus a button buffer with two state tables and an optional snapshot. LoadHardwareMap sets
 * HardwareMap and the map axis and button counts, which FillControllerInfo and ClearValues then
 * read. In ButtonSnapshotBuffer, Update steps the per-loop button data and any snapshot, and
 * BeginSnapshot or CopyFrom can point ActiveTable at a snapshot's state instead of the primary
 * table.
 */
using Rewired;
using Rewired.Interfaces;
using Rewired.Utils;
using System;
using UnityEngine;
internal partial class DirectInputManager : PlatformInputManager, IInputSource2
{
	private partial class JoystickEntry : IInputManagerJoystick, IInputManagerJoystickPublic
	{
		/// <summary>
		/// Angles are in hundredths of a degree, so direction n is centred on 4500 * n, and a
		/// negative angle means the hat is centred.
		/// </summary>
		private bool IsHatDirectionPressed(int angle, int direction, Rewired.Data.Mapping.HatType hatType)
		{
			if (angle < 0)
			{
				return false;
			}
			// On unknown controllers the helper may reject the direction or rewrite hatType by
			// reference before the range test.
			if (HardwareMap.isUnknownController && !InputTools.HandleForced4WayHatsOnUnknownControllers(direction, ref hatType))
			{
				return false;
			}
			int center = 4500 * direction;
			int wrapThreshold;
			int tolerance;
			// Four-way hats must hit the centre exactly, so the range test after it always passes
			// for them.
			if (hatType == Rewired.Data.Mapping.HatType.FourWayCenterZero)
			{
				if (angle != center)
				{
					return false;
				}
				wrapThreshold = 31500;
				tolerance = 4500;
			}
			else
			{
				wrapThreshold = 27000;
				tolerance = 9000;
			}
			// Moves angles near 360 degrees below zero so direction 0 can match either side of
			// north; for example, 35000 becomes -1000, which lies inside -9000..9000.
			if (direction == 0 && angle > wrapThreshold)
			{
				angle -= 36000;
			}
			// Both bounds are exclusive, so for eight-way hats any angle up to 8999 hundredths
			// away counts; an angle of 4500 is pressed for directions 0, 1 and 2.
			return angle < center + tolerance && angle > center - tolerance;
		}

		private float GetHatAxisValue(int angle, Rewired.Data.Mapping.AxisDirection direction)
		{
			if (angle < 0)
			{
				return 0f;
			}
			// For direction 0, angles within 90 degrees of north (exclusive) give 1 and those
			// within 90 degrees of south give -1; exactly 9000 or 27000 gives 0. The other
			// direction gives 1 for 1..17999, -1 above 18000, and 0 at 0 or 18000.
			if (direction == 0)
			{
				if (angle > 27000 || angle < 9000)
				{
					return 1f;
				}
				if (angle < 27000 && angle > 9000)
				{
					return -1f;
				}
				return 0f;
			}
			if (angle > 0 && angle < 18000)
			{
				return 1f;
			}
			if (angle > 18000)
			{
				return -1f;
			}
			return 0f;
		}

		private bool TryGetSourceButtonValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData source, bool[] buttons, out bool value)
		{
			value = false;
			if (source.sourceType != 0)
			{
				return false;
			}
			int button = source.sourceButton;
			// Indexes are checked against both ButtonCount and 128, so the buttons array only
			// needs to cover the smaller of the two.
			if (button < 0 || button >= ButtonCount || button >= 128)
			{
				return false;
			}
			value = buttons[button];
			return true;
		}

		private bool TryGetSourceAxisValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData source, out float value)
		{
			value = 0f;
			if (source.sourceType != Rewired.Data.Mapping.SourceType.Axis)
			{
				return false;
			}
			// Only axis numbers 1 to 31 are read; zero counts as no source.
			if (source.sourceAxis <= 0 || source.sourceAxis >= 32)
			{
				return false;
			}
			value = ReadDirectInputAxis((Rewired.Platforms.DirectInputAxis)source.sourceAxis);
			AxisRange range = source.sourceAxisRange;
			// Keeps only the requested half of the axis; for example, -0.4 under Positive becomes
			// 0 before calibration.
			if (range == AxisRange.Positive)
			{
				if (value < 0f)
				{
					value = 0f;
				}
			}
			else if (range == AxisRange.Negative)
			{
				if (value > 0f)
				{
					value = 0f;
				}
			}
			if (source.axisCalibrationType == Rewired.Data.Mapping.AxisCalibrationType.Default)
			{
				value = InputTools.GetCalibratedAxisValueClamped(value, source.axisZero, -1f, 1f, source.axisDeadZone, source.invert);
			}
			else if (source.axisCalibrationType == Rewired.Data.Mapping.AxisCalibrationType.Calibrated)
			{
				value = InputTools.GetCalibratedAxisValueClamped(value, source.axisZero, source.axisMin, source.axisMax, source.axisDeadZone, source.invert);
			}
			else if (source.axisCalibrationType == Rewired.Data.Mapping.AxisCalibrationType.Raw && source.axisDeadZone > 0f && MathTools.Abs(value) <= source.axisDeadZone)
			{
				value = 0f;
			}
			return true;
		}

		private ControlDeviceType GetControlDeviceType(JoystickKind kind)
		{
			if (kind == JoystickKind.Code19)
			{
				return ControlDeviceType.GamePad;
			}
			if (kind == JoystickKind.Code20)
			{
				return ControlDeviceType.Gamepad_PS;
			}
			if (kind == JoystickKind.Code21)
			{
				return ControlDeviceType.Gamepad_XB;
			}
			if (kind == JoystickKind.Code18)
			{
				return ControlDeviceType.Joystick;
			}
			if (kind == JoystickKind.Code23)
			{
				return ControlDeviceType.Wheel;
			}
			if (kind == JoystickKind.Code22)
			{
				return ControlDeviceType.FlightYoke;
			}
			return ControlDeviceType.Unknown;
		}

		private void LoadHardwareMap()
		{
			// If the factory returns null, the error is logged and MapAxisCount and MapButtonCount
			// keep their earlier values.
			HardwareMap = hardwareMapFactory.Invoke(CreateHardwareInfo());
			if (HardwareMap == null)
			{
				Rewired.Logger.LogError("Default hardware map not found!");
				return;
			}
			MapAxisCount = HardwareMap.axisCount;
			MapButtonCount = HardwareMap.buttonCount;
		}

		private void Refresh()
		{
		}

		private string GetHardwareIdentifier()
		{
			// The Bluetooth name replaces the product name only when the device is Bluetooth and
			// the name is not empty.
			return InputTools.FormatHardwareIdentifierString(string.Format("{0}{1}{2}{3}{4}", ReInput.currentPlatform.ToString(), InputSource.DirectInput, (!IsBluetooth || string.IsNullOrEmpty(BluetoothName)) ? ProductName : BluetoothName, ProductId, PidVidKey));
		}

		private void FillControllerInfo(BridgedControllerHWInfo info)
		{
			info.inputManagerSource = InputSource.DirectInput;
			info.inputSource = info.inputManagerSource;
			info.deviceType = GetControlDeviceType(Kind);
			info.hardwareIdentifier = GetHardwareIdentifier();
			info.hardwareAxisCount = HardwareAxisCount;
			info.hardwareButtonCount = ButtonCount;
			info.hardwareHatCount = HatCount;
			info.hw_productName = ProductName;
			info.hw_deviceGuid = instanceGuid;
			info.hw_productId = ProductId;
			info.hw_pidVid = new PidVid(PidVidKey);
			info.hw_isBluetoothDevice = IsBluetooth;
			// Makes sure the Bluetooth name field is never null.
			info.hw_bluetoothDeviceName = ((!string.IsNullOrEmpty(BluetoothName)) ? BluetoothName : string.Empty);
			info.definitionMatchTag = DefinitionTag;
		}

		private void FillControllerInfo(BridgedController controller)
		{
			// Fills the shared hardware fields first, then adds the map-derived and instance
			// fields.
			FillControllerInfo((BridgedControllerHWInfo)controller);
			controller.sourceJoystick = this;
			controller.gameHardwareMap = HardwareMap.ToGameHardwareControllerMap();
			controller.instanceName = InstanceName;
			controller.productName = ProductName;
			controller.isXInputDevice = IsXInputDevice;
			controller.axisCount = MapAxisCount;
			controller.buttonCount = MapButtonCount;
			controller.unknownControllerHats = CreateUnknownControllerHats();
			controller.controllerTypeGuid = ControllerTypeGuid;
			controller.controllerExtension = extension;
		}

		/// <summary>
		/// Resets only the first MapButtonCount and MapAxisCount entries, so buttonStates and
		/// axisValues must be at least that long.
		/// </summary>
		private void ClearValues()
		{
			for (int i = 0; i < MapButtonCount; i++)
			{
				buttonStates[i] = false;
			}
			for (int i = 0; i < MapAxisCount; i++)
			{
				axisValues[i] = 0f;
			}
		}

		/// <summary>
		/// Returns null unless hasEmptyMapGuid is set. Otherwise it builds two hats of eight button
		/// indexes each, placed after the first 128 buttons: hat 0 uses 128..135 and hat 1 uses
		/// 136..143.
		/// </summary>
		private UnknownControllerHat[] CreateUnknownControllerHats()
		{
			if (!hasEmptyMapGuid)
			{
				return null;
			}
			UnknownControllerHat[] hats = new UnknownControllerHat[2];
			for (int hatIndex = 0; hatIndex < 2; hatIndex++)
			{
				int firstButton = 128 + hatIndex * 8;
				int[] buttons = new int[8];
				for (int i = 0; i < 8; i++)
				{
					buttons[i] = firstButton + i;
				}
				UnknownControllerHat.HatButtons hatButtons = new UnknownControllerHat.HatButtons(buttons);
				hats[hatIndex] = new UnknownControllerHat(hatButtons);
			}
			return hats;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~JoystickEntry()
		{
			Dispose(false);
		}

		/// <summary>
		/// MapData is disposed only on an explicit Dispose call, not from the finalizer; the
		/// disposed flag makes repeat calls do nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposed)
			{
				return;
			}
			if (disposing && MapData != null)
			{
				MapData.Dispose();
			}
			disposed = true;
		}

		/// <summary>
		/// Returns -1, 0 or 1, so it can be used as a Comparison delegate for sorting;
		/// CompareByDeviceIndex works the same way on its own field.
		/// </summary>
		public static int CompareBySortOrder(JoystickEntry a, JoystickEntry b)
		{
			if (a.BNPOInpHhICQgpQvdBribiaKjdWD < b.BNPOInpHhICQgpQvdBribiaKjdWD)
			{
				return -1;
			}
			if (a.BNPOInpHhICQgpQvdBribiaKjdWD > b.BNPOInpHhICQgpQvdBribiaKjdWD)
			{
				return 1;
			}
			return 0;
		}

		public static int CompareByDeviceIndex(JoystickEntry a, JoystickEntry b)
		{
			if (a.tbgNCvufvpBustHJbsHmYKUOTPe < b.tbgNCvufvpBustHJbsHmYKUOTPe)
			{
				return -1;
			}
			if (a.tbgNCvufvpBustHJbsHmYKUOTPe > b.tbgNCvufvpBustHJbsHmYKUOTPe)
			{
				return 1;
			}
			return 0;
		}
	}

	private partial class ButtonSnapshotBuffer : IDisposable
	{
		private const int HatGroupCount = 2;

		private const int HatAxisCount = 2;

		private const int MaxButtons = 128;

		private const int ButtonOffset = 0;

		private const int ButtonDataSize = 264;

		private const int ReportSize = 268;

		private readonly int buttonCount;

		private readonly ButtonLoopSet buttonLoopSet;

		private readonly Rewired.Utils.Classes.Utility.DualRingReportBuffer reportBuffer;

		/// <summary>
		/// The device whose button count sizes this buffer's per-loop data.
		/// </summary>
		public readonly HardwareSource Source;

		private readonly ButtonStateTable primaryTable;

		private ButtonSnapshot snapshot;

		private readonly ButtonStateTable secondaryTable;

		private readonly object syncRoot;

		private byte[] readBuffer;

		private byte[] scratchBuffer;

		private bool suspended;

		/// <summary>
		/// Points at primaryTable until a snapshot exists, then at the snapshot's state table.
		/// </summary>
		private ButtonStateTable activeTable;

		private bool disposed;

		public bool[] ButtonValues
		{
			get
			{
				// Gives the effective values of whichever update loop was selected last.
				return ((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)buttonLoopSet).Current.effectiveValue;
			}
		}

		public ButtonStateTable ActiveTable
		{
			get
			{
				return activeTable;
			}
		}

		public ButtonSnapshotBuffer(HardwareSource source, Rewired.Config.UpdateLoopSetting updateLoops)
		{
			Source = source;
			buttonCount = source.Info.ButtonCount;
			reportBuffer = new Rewired.Utils.Classes.Utility.DualRingReportBuffer(268, 25);
			buttonLoopSet = new ButtonLoopSet(updateLoops, buttonCount);
			readBuffer = reportBuffer.ReadBuffer;
			scratchBuffer = new byte[268];
			primaryTable = new ButtonStateTable();
			activeTable = primaryTable;
			Clear(primaryTable);
			secondaryTable = new ButtonStateTable();
			Clear(secondaryTable);
			syncRoot = new object();
			// Only subscribes if an input thread exists when the buffer is built; a thread started
			// later is not hooked.
			if (InputThreadManager.ActiveInputThread != null)
			{
				InputThreadManager.ActiveInputThread.ThreadUpdateEvent += OnThreadUpdate;
			}
		}

		public void Update()
		{
			((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)buttonLoopSet).SetUpdateLoop(ReInput.currentUpdateLoop);
			// The loop must be selected first, so the table step and the snapshot both work on the
			// current loop's data.
			SExjQreQrMfhPYwClDECGTQbLcAP(primaryTable);
			if (snapshot != null)
			{
				snapshot.Advance((float)ReInput.realTime);
			}
		}

		public void ClearWasTrueThisFrame()
		{
			((UpdateLoopDataSet<ButtonLoopSet.ButtonData>)buttonLoopSet).Current.ClearWasTrueThisFrame();
		}

		public void Suspend()
		{
			suspended = true;
		}

		public void Resume()
		{
			suspended = false;
			FnlbzDbSVeKSNyyzEjSOjNyQyRVH();
		}

		public void CopyFrom(ButtonSnapshotBuffer other)
		{
			// Does nothing for null, for the buffer itself, or when button counts differ, because
			// the tables and loop data are sized by button count.
			if (other == null || (object)other == this)
			{
				return;
			}
			if (other.buttonCount != buttonCount)
			{
				return;
			}
			float time = (float)ReInput.realTime;
			// Both locks are held so neither buffer's state changes partway through the copy.
			lock (syncRoot)
			{
				lock (other.syncRoot)
				{
					buttonLoopSet.Import(other.buttonLoopSet);
					// Each table is written to scratchBuffer and read back, so this buffer ends up
					// with its own copy of the values rather than sharing the other buffer's
					// tables.
					SerializeReport(other.primaryTable, time, scratchBuffer);
					DeserializeReport(scratchBuffer, primaryTable);
					SerializeReport(other.secondaryTable, time, scratchBuffer);
					DeserializeReport(scratchBuffer, secondaryTable);
					snapshot = ButtonSnapshot.Create(other.snapshot, primaryTable);
					// When the other buffer has no snapshot, activeTable is left as it was.
					if (snapshot != null)
					{
						activeTable = snapshot.State;
					}
					suspended = other.suspended;
				}
			}
		}

		public void BeginSnapshot(int first, int second, int third, float value)
		{
			// Replaces any earlier snapshot; later Update calls advance it with real time.
			snapshot = new ButtonSnapshot(primaryTable, first, second, third, value);
			activeTable = snapshot.State;
		}
	}
}
