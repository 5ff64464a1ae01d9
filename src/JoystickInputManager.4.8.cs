/*
 * Turns raw joystick input (hat values, buttons and calibrated axes) into control values, builds
 * hardware identifiers and bridged controller data for a device, and carries button state from a
 * background thread update to the main update loop. On the thread side, OnThreadUpdate polls the
 * source into a back snapshot, packs it into a 268-byte report and writes it to a ring buffer
 * under syncLock. On the main side, UpdateButtons selects the current update loop, drains queued
 * reports into the current snapshot and per-loop button values, then advances any pending filter
 * node. MergeFrom takes both readers' locks to copy one reader's state into another.
 */
using Rewired;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Utils;
using Rewired.Utils.Classes.Utility;
using System;
using AxisRange = Rewired.AxisRange;

internal partial class JoystickInputManager : global::Rewired.PlatformInputManager, IJoystickPlatform
{
	private partial class JoystickDevice : IInputManagerJoystick, IInputManagerJoystickPublic
	{
		~JoystickDevice()
		{
			// Passes false, so the finalizer never disposes ButtonReader; only Dispose5 does.
			this.Dispose4(false);
		}

		/// <summary>
		/// Orders ascending by inputManagerIdBacking, in the shape a Comparison delegate needs for
		/// sorting.
		/// </summary>
		public static int CompareByIndex(JoystickDevice a, JoystickDevice b)
		{
			if (a.inputManagerIdBacking < b.inputManagerIdBacking)
			{
				return -1;
			}
			if (a.inputManagerIdBacking > b.inputManagerIdBacking)
			{
				return 1;
			}
			return 0;
		}

		public static int CompareByPriority(JoystickDevice a, JoystickDevice b)
		{
			if (a.Priority < b.Priority)
			{
				return -1;
			}
			if (a.Priority > b.Priority)
			{
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// Negative values give 0. With a non-default direction, 4500 gives 1, 22500 gives -1, and
		/// exactly 0 or 18000 give 0. With the default direction, 4500 or 31500 give 1, 13500 gives
		/// -1, and exactly 9000 or 27000 give 0.
		/// </summary>
		private float HatDirectionToValue(int povValue, Rewired.Data.Mapping.AxisDirection axisDirection)
		{
			if (povValue < 0)
			{
				return 0f;
			}
			if (axisDirection != default(Rewired.Data.Mapping.AxisDirection))
			{
				if (povValue > 0 && povValue < 18000)
				{
					return 1f;
				}
				if (povValue > 18000)
				{
					return -1f;
				}
			}
			else
			{
				if (povValue > 27000 || povValue < 9000)
				{
					return 1f;
				}
				if (povValue < 27000 && povValue > 9000)
				{
					return -1f;
				}
			}
			return 0f;
		}

		private bool TryGetCustomButtonValue(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData sourceData, bool[] buttons, out bool value)
		{
			value = false;
			// A non-button source, or an index below 0, at or above ButtonCount, or at or above
			// 128, returns false with value left false.
			if (sourceData.sourceType != Rewired.Data.Mapping.HardwareJoystickMap.CustomCalculationSourceType.Button)
			{
				return false;
			}
			int buttonIndex = sourceData.sourceButton;
			if (buttonIndex < 0 || buttonIndex >= this.ButtonCount || buttonIndex >= 128)
			{
				return false;
			}
			value = buttons[buttonIndex];
			return true;
		}

		private bool TryCalibrateAxisSource(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData sourceData, out float value)
		{
			value = 0f;
			if (sourceData.sourceType != Rewired.Data.Mapping.HardwareJoystickMap.CustomCalculationSourceType.Axis)
			{
				return false;
			}
			// Only source axes 1 through 31 are read; 0 and anything from 32 up return false with
			// value 0.
			if (sourceData.sourceAxis <= 0 || sourceData.sourceAxis >= 32)
			{
				return false;
			}
			value = this.ReadDirectInputAxis((DirectInputAxis)sourceData.sourceAxis);
			// Clips to one half of the axis before calibration, so a Negative range turns a
			// reading of 0.4 into 0.
			switch (sourceData.sourceAxisRange)
			{
			case AxisRange.Positive:
				if (value < 0f)
				{
					value = 0f;
				}
				break;
			case AxisRange.Negative:
				if (value > 0f)
				{
					value = 0f;
				}
				break;
			}
			// The default type calibrates against a fixed -1 to 1 range, type 2 uses the source's
			// own axisMin and axisMax, type 1 applies only the dead zone, and any other type
			// returns the clipped raw value.
			if (sourceData.axisCalibrationType == default(Rewired.Data.Mapping.AxisCalibrationType))
			{
				value = InputTools.GetCalibratedAxisValueClamped(value, sourceData.axisZero, -1f, 1f, sourceData.axisDeadZone, sourceData.invert, false, AxisSensitivityType.Multiplier, 1f, null);
				return true;
			}
			if (sourceData.axisCalibrationType == (Rewired.Data.Mapping.AxisCalibrationType)2)
			{
				value = InputTools.GetCalibratedAxisValueClamped(value, sourceData.axisZero, sourceData.axisMin, sourceData.axisMax, sourceData.axisDeadZone, sourceData.invert, false, AxisSensitivityType.Multiplier, 1f, null);
				return true;
			}
			// Example: dead zone 0.2 turns 0.15 into 0, while -0.3 stays -0.3.
			if (sourceData.axisCalibrationType == (Rewired.Data.Mapping.AxisCalibrationType)1 && sourceData.axisDeadZone > 0f && MathTools.Abs(value) <= sourceData.axisDeadZone)
			{
				value = 0f;
			}
			return true;
		}

		private ControlDeviceType ToControlDeviceType(ButtonCode joystickType)
		{
			if (joystickType == ButtonCode.ButtonSlot19)
			{
				return (ControlDeviceType)0;
			}
			if (joystickType == ButtonCode.ButtonSlot20)
			{
				return (ControlDeviceType)2;
			}
			if (joystickType == ButtonCode.ButtonSlot21)
			{
				return (ControlDeviceType)3;
			}
			if (joystickType == ButtonCode.ButtonSlot18)
			{
				return (ControlDeviceType)1;
			}
			if (joystickType == ButtonCode.ButtonSlot23)
			{
				return (ControlDeviceType)7;
			}
			if (joystickType == ButtonCode.ButtonSlot22)
			{
				return (ControlDeviceType)10;
			}
			// Any ButtonCode not listed above maps to 100.
			return (ControlDeviceType)100;
		}

		private void LoadDefaultHardwareMap()
		{
			this.hardwareMap = this.hardwareMapFactory(this.CreateHardwareInfo());
			// When the factory returns null, the error is logged and AxisCount and ButtonCount2
			// keep their previous values.
			if (this.hardwareMap == null)
			{
				Rewired.Logger.LogError("Default hardware map not found!");
				return;
			}
			this.AxisCount = this.hardwareMap.axisCount;
			this.ButtonCount2 = this.hardwareMap.buttonCount;
		}

		private void OnStartup()
		{
		}

		private string BuildHardwareIdentifier()
		{
			string text = "{0}{1}{2}{3}{4}";
			object[] array = new object[5];
			array[0] = ReInput.currentPlatform.ToString();
			array[1] = (InputSource)1;
			// The Bluetooth name is used only when the device is Bluetooth and the name is
			// non-empty; otherwise the product name is used.
			array[2] = (this.IsBluetoothDevice && !string.IsNullOrEmpty(this.BluetoothDeviceName)) ? this.BluetoothDeviceName : this.ProductName;
			array[3] = this.ProductId;
			array[4] = this.PidVidGuid;
			// The five parts are joined with no separators before formatting.
			return InputTools.FormatHardwareIdentifierString(string.Format(text, array));
		}

		private void FillHardwareInfo(BridgedControllerHWInfo hwInfo)
		{
			hwInfo.inputManagerSource = (InputSource)1;
			hwInfo.inputSource = hwInfo.inputManagerSource;
			hwInfo.deviceType = this.ToControlDeviceType(this.HardwareType);
			hwInfo.hardwareIdentifier = this.BuildHardwareIdentifier();
			hwInfo.hardwareAxisCount = this.HardwareAxisCount;
			hwInfo.hardwareButtonCount = this.ButtonCount;
			hwInfo.hardwareHatCount = this.HardwareHatCount;
			hwInfo.hw_productName = this.ProductName;
			hwInfo.hw_deviceGuid = this.instanceGuid;
			hwInfo.hw_productId = this.ProductId;
			hwInfo.hw_pidVid = new PidVid(this.PidVidGuid);
			hwInfo.hw_isBluetoothDevice = this.IsBluetoothDevice;
			// Stores an empty string instead of null or empty.
			hwInfo.hw_bluetoothDeviceName = (!string.IsNullOrEmpty(this.BluetoothDeviceName)) ? this.BluetoothDeviceName : string.Empty;
			hwInfo.definitionMatchTag = this.DefinitionMatchTag;
		}

		private void FillHardwareInfo(BridgedController controller)
		{
			// Fills the shared hardware fields first, then the controller-only fields below.
			FillHardwareInfo((BridgedControllerHWInfo)controller);
			controller.sourceJoystick = this;
			controller.controllerTypeGuid = this.ControllerTypeGuid;
			// hardwareMap must already be set, since it is dereferenced here.
			controller.gameHardwareMap = this.hardwareMap.ToGameHardwareControllerMap();
			controller.instanceName = this.InstanceName;
			controller.productName = this.ProductName;
			controller.isXInputDevice = this.IsXInputDevice;
			controller.axisCount = this.AxisCount;
			controller.buttonCount = this.ButtonCount2;
			controller.unknownControllerHats = this.CreateUnknownHats();
			controller.controllerExtension = this.extension;
		}

		private void ClearAxisAndButtonStates()
		{
			// Clears only up to the counts taken from the hardware map, so buttonValues and
			// axisValues must be at least that long.
			for (int i = 0; i < this.ButtonCount2; i++)
			{
				this.buttonValues[i] = false;
			}
			for (int j = 0; j < this.AxisCount; j++)
			{
				this.axisValues[j] = 0f;
			}
		}

		private UnknownControllerHat[] CreateUnknownHats()
		{
			// Hats are built only for devices with an empty GUID; every other device gets null.
			if (!this.hasEmptyGuid)
			{
				return null;
			}
			UnknownControllerHat[] array = new UnknownControllerHat[2];
			for (int i = 0; i < 2; i++)
			{
				// Hat 0 uses button indices 128 to 135 and hat 1 uses 136 to 143, above the 128
				// regular button slots.
				int num = 128 + i * 8;
				int[] buttonIndices = new int[8]
				{
					num,
					num + 1,
					num + 2,
					num + 3,
					num + 4,
					num + 5,
					num + 6,
					num + 7
				};
				UnknownControllerHat.HatButtons buttons = new UnknownControllerHat.HatButtons(buttonIndices);
				array[i] = new UnknownControllerHat(buttons);
			}
			return array;
		}

		public void Dispose5()
		{
			this.Dispose4(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose4(bool disposing)
		{
			// The isDisposed flag makes repeat calls do nothing.
			if (!this.isDisposed)
			{
				if (disposing && this.ButtonReader != null)
				{
					this.ButtonReader.Dispose();
				}
				this.isDisposed = true;
			}
		}
	}

	private partial class JoystickButtonReader : IDisposable
	{
		private const int SharedBufferSlots = 2;

		private const int ReaderSlots = 2;

		private const int ButtonIndexLimit = 128;

		private const int ZeroIndex = 0;

		private const int ValueOffset = 264;

		private const int ReportSize = 268;

		private readonly int buttonCount;

		private readonly ButtonLoopSet buttonLoopSet;

		private readonly DualRingReportBuffer reportBuffer;

		public readonly ControllerSource Source;

		private readonly ButtonSnapshot currentSnapshot;

		private AxisFilter pendingNode;

		private readonly ButtonSnapshot backSnapshot;

		private readonly object syncLock;

		/// <summary>
		/// Points at the report buffer's own read array, which Read fills in place.
		/// </summary>
		private byte[] readBuffer;

		/// <summary>
		/// Staging array for outgoing reports; it is shared by the thread update and MergeFrom, so
		/// it is used only under syncLock.
		/// </summary>
		private byte[] writeBuffer;

		private bool isUpdateEnabled;

		private ButtonSnapshot activeSnapshot;

		private bool isDisposed;

		public bool[] ButtonStates
		{
			get
			{
				// The values come from whichever loop the last SetUpdateLoop call selected.
				return this.buttonLoopSet.Current.effectiveValue;
			}
		}

		public ButtonSnapshot Snapshot
		{
			get
			{
				return this.activeSnapshot;
			}
		}

		public JoystickButtonReader(ControllerSource source, Rewired.Config.UpdateLoopSetting updateLoops)
		{
			this.Source = source;
			this.buttonCount = source.regularControllers.Length;
			this.reportBuffer = new DualRingReportBuffer(ReportSize, 25);
			this.buttonLoopSet = new ButtonLoopSet(updateLoops, this.buttonCount);
			this.readBuffer = this.reportBuffer.ReadBuffer;
			this.writeBuffer = new byte[ReportSize];
			this.currentSnapshot = new ButtonSnapshot();
			// Callers see currentSnapshot until QueueNode or MergeFrom switches to a filter node's
			// snapshot.
			this.activeSnapshot = this.currentSnapshot;
			this.PopulateRecord(this.currentSnapshot);
			this.backSnapshot = new ButtonSnapshot();
			this.PopulateRecord(this.backSnapshot);
			this.syncLock = new object();
			// Without a runtime instance, no handler is attached, so no reports are ever written
			// and ReadReports finds nothing.
			if (PlatformRuntime.Instance != null)
			{
				PlatformRuntime.Instance.ThreadUpdateEvent += OnThreadUpdate;
			}
		}

		public void UpdateButtons()
		{
			this.buttonLoopSet.SetUpdateLoop(ReInput.currentUpdateLoop);
			this.ReadReports(this.currentSnapshot);
			// The pending node, if any, advances with the current real time on every update.
			if (this.pendingNode != null)
			{
				this.pendingNode.ComputeDelta(ReInput.realTime);
			}
		}

		public void ClearFrameFlags()
		{
			this.buttonLoopSet.Current.ClearWasTrueThisFrame();
		}

		public void EnableUpdates()
		{
			this.isUpdateEnabled = true;
		}

		public void DisableUpdates()
		{
			this.isUpdateEnabled = false;
			// Besides stopping the thread handler, this also resets the joysticks.
			this.ResetJoysticksToNone();
		}

		public void MergeFrom(JoystickButtonReader other)
		{
			if (other == null)
			{
				return;
			}
			if (other == this)
			{
				return;
			}
			// Readers of different button counts are left unmerged, as are null and self.
			if (other.buttonCount != this.buttonCount)
			{
				return;
			}
			float realTime = ReInput.realTime;
			lock (this.syncLock)
			{
				lock (other.syncLock)
				{
					this.buttonLoopSet.Import(other.buttonLoopSet);
					// Each snapshot is copied by packing the other reader's record into
					// writeBuffer and unpacking it into this reader's own snapshot.
					this.PopulateFromRecord(other.currentSnapshot, realTime, this.writeBuffer);
					this.CreateRecordFromBuffer(this.writeBuffer, this.currentSnapshot);
					this.PopulateFromRecord(other.backSnapshot, realTime, this.writeBuffer);
					this.CreateRecordFromBuffer(this.writeBuffer, this.backSnapshot);
					this.pendingNode = AxisFilter.CloneFor(other.pendingNode, this.currentSnapshot);
					if (this.pendingNode != null)
					{
						// When the other reader has no pending node, activeSnapshot keeps its
						// current value.
						this.activeSnapshot = this.pendingNode.Snapshot;
					}
					this.isUpdateEnabled = other.isUpdateEnabled;
				}
			}
		}

		public void QueueNode(int joystickId, int controllerType, int pidVid, float timestamp)
		{
			// Replaces any earlier pending node; it is not chained.
			this.pendingNode = new AxisFilter(this.currentSnapshot, joystickId, controllerType, pidVid, timestamp);
			this.activeSnapshot = this.pendingNode.Snapshot;
		}

		private void OnThreadUpdate()
		{
			float realTime = 0f;
			if (!this.isUpdateEnabled)
			{
				// The check runs before the lock, so a concurrent DisableUpdates may still let one
				// poll through.
				return;
			}
			lock (this.syncLock)
			{
				try
				{
					this.Source.GetDirectInputState(this.backSnapshot);
					realTime = ReInput.realTime;
				}
				catch
				{
					// A failed poll is dropped, and no report is written for that tick.
					return;
				}
				this.PopulateFromRecord(this.backSnapshot, realTime, this.writeBuffer);
				this.reportBuffer.Write(this.writeBuffer, ReportSize);
			}
		}

		private unsafe void ReadReports(ButtonSnapshot a)
		{
			// The pending byte count divided by 268 gives the number of whole reports, for example
			// 536 bytes gives 2.
			int num = this.reportBuffer.StartRead() / 268;
			if (num == 0)
			{
				return;
			}
			bool[] sortedBoolButtons = a.sortedBoolButtons;
			while (this.reportBuffer.Read() > 0)
			{
				// Earlier reports are copied bytewise from the first buttonCount bytes, with
				// nonzero meaning pressed; only the last report gets the full record decode.
				if (num > 1)
				{
					for (int i = 0; i < this.buttonCount; i++)
					{
						sortedBoolButtons[i] = this.readBuffer[i] != 0;
					}
				}
				else
				{
					this.CreateRecordFromBuffer(this.readBuffer, a);
				}
				float value;
				fixed (byte* ptr = &this.readBuffer[0])
				{
					// The four bytes at offset 264 are read as a float and passed with every
					// button value of this report.
					value = *(float*)(ptr + 264);
				}
				for (int j = 0; j < this.buttonCount; j++)
				{
					this.buttonLoopSet.SetValue(j, sortedBoolButtons[j], value);
				}
				// Counts down so the final remaining report takes the full-decode branch.
				num--;
			}
		}
	}
}
