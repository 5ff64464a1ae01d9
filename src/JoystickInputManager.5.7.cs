/*
 * Part of a joystick manager's per-controller entry: it turns raw state (a pressed-button array,
 * hat values and mapped DirectInput axes) into results for mapped button elements, and fills the
 * bridged controller records passed on to the rest of the input system. EvaluateButtonElement
 * picks a source by element type, handing hat checks to IsHatDirectionPressed and
 * custom-calculation inputs to TryGetButtonSourceValue and TryGetAxisSourceValue. LoadHardwareMap
 * must run before PopulateControllerInfo and ResetButtonAndAxisValues, because both read the map
 * or the axis and button counts it sets. Resource release follows the dispose pattern with a flag
 * so it runs once, two static comparers order entries, and a nested source type exposes its
 * current effective button values.
 */
using System;
using Rewired.Utils.Platforms.Windows;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IDirectInputSource
{
  private partial class ControllerEntry : Rewired.Interfaces.IInputManagerJoystick, Rewired.Interfaces.IInputManagerJoystickPublic
  {
    /// <summary>
    /// Returns whether one mapped button element reads as pressed, by its source type; an element
    /// whose type matches no branch reads as not pressed.
    /// </summary>
    private bool EvaluateButtonElement(
      Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base element,
      bool[] pressedButtons,
      int[] hatValues)
    {
      if (element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button)
      {
        // Any pressed button in the ignore list suppresses the element before any other check
        // runs.
        if (element.ignoreIfButtonsActive)
        {
          int num = 0;
          while (num < element.ignoreIfButtonsActiveButtons.Length)
          {
            if (pressedButtons[element.ignoreIfButtonsActiveButtons[num]])
              return false;
            num++;
          }
        }
        // Every listed button must be pressed; an empty required list leaves allPressed false, so
        // the element reads as not pressed.
        if (element.requireMultipleButtons)
        {
          bool allPressed = false;
          int index = 0;
          while (index < element.requiredButtons.Length)
          {
            if (!pressedButtons[element.requiredButtons[index]])
              return false;
            allPressed = true;
            ++index;
          }
          return allPressed;
        }
        int sourceButton = element.sourceButton;
        // Indices must fall inside both RawButtonCount and the first 128 slots; indices from 128
        // up are where BuildUnknownControllerHats places its hat buttons, so a direct button
        // mapping never reads them.
        if (sourceButton < 0 || sourceButton >= this.RawButtonCount)
          return false;
        if (sourceButton >= 128)
          return false;
        return pressedButtons[sourceButton];
      }
      if (element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis)
      {
        // Only axis codes 1 through 32 are read here; zero and anything above 32 give not pressed.
        if (element.sourceAxis <= 0 || element.sourceAxis > 32)
          return false;
        float num1 = this.MapDirectInputAxis((Rewired.Platforms.DirectInputAxis) element.sourceAxis);
        // Magnitude must exceed the dead zone, so a value equal to it (for example 0.2 with dead
        // zone 0.2) is not pressed; the pole check below then rejects the wrong sign.
        if (Rewired.Utils.MathTools.Abs(num1) <= element.axisDeadZone)
          return false;
        if (element.sourceAxisPole == Rewired.Pole.Positive)
        {
          if (num1 < 0.0f)
            return false;
        }
        else if (num1 > 0.0f)
          return false;
        return true;
      }
      if (element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Hat)
      {
        int sourceHat = element.sourceHat;
        if (sourceHat < 0 || sourceHat >= this.HatCount || sourceHat >= 4)
          return false;
        // Directions map clockwise from Up to codes 0 through 7, so cardinals get even codes and
        // diagonals odd ones, matching the tolerance rule in IsHatDirectionPressed.
        switch (element.sourceHatDirection)
        {
          case Rewired.Data.Mapping.HatDirection.Up:
            return this.IsHatDirectionPressed(hatValues[sourceHat], 0, element.sourceHatType);
          case Rewired.Data.Mapping.HatDirection.Right:
            return this.IsHatDirectionPressed(hatValues[sourceHat], 2, element.sourceHatType);
          case Rewired.Data.Mapping.HatDirection.Down:
            return this.IsHatDirectionPressed(hatValues[sourceHat], 4, element.sourceHatType);
          case Rewired.Data.Mapping.HatDirection.Left:
            return this.IsHatDirectionPressed(hatValues[sourceHat], 6, element.sourceHatType);
          case Rewired.Data.Mapping.HatDirection.UpRight:
            return this.IsHatDirectionPressed(hatValues[sourceHat], 1, element.sourceHatType);
          case Rewired.Data.Mapping.HatDirection.DownRight:
            return this.IsHatDirectionPressed(hatValues[sourceHat], 3, element.sourceHatType);
          case Rewired.Data.Mapping.HatDirection.DownLeft:
            return this.IsHatDirectionPressed(hatValues[sourceHat], 5, element.sourceHatType);
          case Rewired.Data.Mapping.HatDirection.UpLeft:
            return this.IsHatDirectionPressed(hatValues[sourceHat], 7, element.sourceHatType);
          default:
            return false;
        }
      }
      if (element.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Custom)
      {
        // The calculation must declare a Float result; any other declared type means not pressed
        // without reading any source.
        Rewired.Data.Mapping.CustomCalculation calculation = element.customCalculation;
        if (calculation == null || calculation.ResultType != Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float)
          return false;
        Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData[] calculationSourceDataArray = element.customCalculationSourceData;
        if (calculationSourceDataArray == null)
          return false;
        int index = 0;
        // Each non-null source adds 1 or 0 to the calculation; a source of another type, or one
        // whose getter fails, adds nothing, so the data count can be lower than the array length.
        while (index < calculationSourceDataArray.Length)
        {
          Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData sourceData = calculationSourceDataArray[index];
          if (sourceData != null)
          {
            switch ((Rewired.Data.Mapping.HardwareElementSourceTypeWithHat) sourceData.sourceType)
            {
              case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button:
                bool buttonValue;
                if (this.TryGetButtonSourceValue(sourceData, pressedButtons, out buttonValue))
                  calculation.AddData(buttonValue ? 1f : 0f);
                break;
              case Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis:
                float axisValue;
                if (this.TryGetAxisSourceValue(sourceData, out axisValue))
                  calculation.AddData(axisValue != 0.0f ? 1f : 0f);
                break;
            }
          }
          ++index;
        }
        // Pressed only when processing succeeds, the result really is a Float, and that float is
        // nonzero.
        return calculation.Process() && calculation.Result.type == Rewired.Utils.Classes.Data.TypeWrapper.DataType.Float && (float) calculation.Result != 0.0f;
      }
      return false;
    }

    /// <summary>
    /// Scales a raw signed value by 1/65535 and clamps it: 32767 gives about 0.5, -65535 gives -1,
    /// and anything past 65535 clamps to 1.
    /// </summary>
    private float ConvertRawAxisToFloat(int rawValue)
    {
      if (rawValue == 0)
        return 0.0f;
      return Rewired.Utils.MathTools.Clamp(Rewired.Utils.MathTools.Abs(rawValue) / 65535f * Rewired.Utils.MathTools.Sign(rawValue), -1f, 1f);
    }

    /// <summary>
    /// Tests a hat reading against direction code 0 to 7, with centers in steps of 4500 around a
    /// 36000 circle; a negative reading means centered and is never pressed.
    /// </summary>
    private bool IsHatDirectionPressed(int hatValue, int direction, Rewired.Data.Mapping.HatType hatType)
    {
      if (hatValue < 0)
        return false;
      // For unknown controllers a shared helper decides whether this direction is served at all
      // and may rewrite hatType through the ref argument.
      if (this.hardwareMap.isUnknownController && !Rewired.Utils.InputTools.HandleForced4WayHatsOnUnknownControllers(direction, ref hatType))
        return false;
      int step = 4500;
      int center = step * direction;
      // Four-way hats must sit exactly on the direction's center, so 4500 (between Up and Right)
      // presses neither Up nor Right.
      if (hatType == Rewired.Data.Mapping.HatType.FourWay && hatValue != center)
        return false;
      int wrapThreshold;
      int tolerance;
      if (hatType == Rewired.Data.Mapping.HatType.FourWay)
      {
        wrapThreshold = 31500;
        tolerance = 4500;
      }
      else
      {
        wrapThreshold = 27000;
        // Eight-way cardinals accept an open range of 9000 on each side, so Right (center 9000)
        // covers 4500 and 13500 and a diagonal also presses both neighbours; diagonals accept only
        // the open range within 4500 of their center.
        tolerance = direction % 2 == 0 ? 9000 : 4500;
      }
      // Up sits where the circle wraps, so high readings are shifted down: eight-way 31500 becomes
      // -4500, which lies inside Up's range of -9000 to 9000.
      if (direction == 0 && hatValue > wrapThreshold)
        hatValue -= 36000;
      return hatValue < center + tolerance && hatValue > center - tolerance;
    }

    /// <summary>
    /// Turns a hat reading into -1, 0 or 1 on one axis; negative (centered) gives 0.
    /// </summary>
    private float GetHatAxisValue(
      int hatValue,
      Rewired.Data.Mapping.AxisDirection direction)
    {
      if (hatValue < 0)
        return 0.0f;
      if (direction == Rewired.Data.Mapping.AxisDirection.Vertical)
      {
        // Vertical: 0 or 31500 give 1, 18000 gives -1, and exactly 9000 or 27000 (pure left or
        // right) give 0.
        if (hatValue > 27000 || hatValue < 9000)
          return 1f;
        return hatValue < 27000 && hatValue > 9000 ? -1f : 0.0f;
      }
      // Horizontal: 9000 gives 1, 27000 gives -1, and exactly 0 or 18000 give 0.
      if (hatValue > 0 && hatValue < 18000)
        return 1f;
      return hatValue > 18000 ? -1f : 0.0f;
    }

    /// <summary>
    /// Reads one button for a custom calculation; returns false without a value when the source is
    /// not a button or the index is outside both RawButtonCount and the first 128 slots.
    /// </summary>
    private bool TryGetButtonSourceValue(
      Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData sourceData,
      bool[] pressedButtons,
      out bool value)
    {
      value = false;
      if ((Rewired.Data.Mapping.HardwareElementSourceTypeWithHat) sourceData.sourceType != Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Button)
        return false;
      int sourceButton = sourceData.sourceButton;
      if (sourceButton < 0 || sourceButton >= this.RawButtonCount)
        return false;
      if (sourceButton >= 128)
        return false;
      value = pressedButtons[sourceButton];
      return true;
    }

    /// <summary>
    /// Reads one axis for a custom calculation, clipping it to the requested half-range and then
    /// calibrating; this accepts axis codes 1 through 31, and it returns true even when the final
    /// value is 0.
    /// </summary>
    private bool TryGetAxisSourceValue(
      Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawOrDirectInput.CustomCalculationSourceData sourceData,
      out float value)
    {
      value = 0.0f;
      if ((Rewired.Data.Mapping.HardwareElementSourceTypeWithHat) sourceData.sourceType == Rewired.Data.Mapping.HardwareElementSourceTypeWithHat.Axis && sourceData.sourceAxis > 0 && sourceData.sourceAxis < 32)
      {
        value = this.MapDirectInputAxis((Rewired.Platforms.DirectInputAxis) sourceData.sourceAxis);
        // Positive range zeroes negative readings and Negative range zeroes positive ones, so -0.4
        // on a Positive source becomes 0 before calibration.
        switch (sourceData.sourceAxisRange)
        {
          case Rewired.AxisRange.Positive:
            if ((double) value < 0.0)
            {
              value = 0.0f;
              break;
            }
            break;
          case Rewired.AxisRange.Negative:
            if ((double) value > 0.0)
            {
              value = 0.0f;
              break;
            }
            break;
        }
        // Default calibrates against bounds -1 to 1, None applies only a positive dead zone, and
        // Custom uses the source's own min and max; any other calibration type leaves the clipped
        // value unchanged.
        switch (sourceData.axisCalibrationType)
        {
          case Rewired.Data.Mapping.AxisCalibrationType.Default:
            value = Rewired.Utils.InputTools.GetCalibratedAxisValueClamped(value, sourceData.axisZero, -1f, 1f, sourceData.axisDeadZone, sourceData.invert, false, Rewired.AxisSensitivityType.Multiplier, 1f, (UnityEngine.AnimationCurve) null);
            break;
          case Rewired.Data.Mapping.AxisCalibrationType.None:
            if ((double) sourceData.axisDeadZone > 0.0 && (double) Rewired.Utils.MathTools.Abs(value) <= (double) sourceData.axisDeadZone)
              value = 0.0f;
            break;
          case Rewired.Data.Mapping.AxisCalibrationType.Custom:
            value = Rewired.Utils.InputTools.GetCalibratedAxisValueClamped(value, sourceData.axisZero, sourceData.axisMin, sourceData.axisMax, sourceData.axisDeadZone, sourceData.invert, false, Rewired.AxisSensitivityType.Multiplier, 1f, (UnityEngine.AnimationCurve) null);
            break;
        }
        return true;
      }
      return false;
    }

    /// <summary>
    /// Maps the controller kind to a device type; any kind not listed yields Unknown.
    /// </summary>
    private Rewired.ControlDeviceType GetDeviceType(
      JoystickInputManager.ControllerKind kind)
    {
      switch (kind)
      {
        case JoystickInputManager.ControllerKind.Code19:
          return Rewired.ControlDeviceType.Keyboard;
        case JoystickInputManager.ControllerKind.Code20:
          return Rewired.ControlDeviceType.Joystick;
        case JoystickInputManager.ControllerKind.Code21:
          return Rewired.ControlDeviceType.Gamepad;
        case JoystickInputManager.ControllerKind.Code18:
          return Rewired.ControlDeviceType.Mouse;
        case JoystickInputManager.ControllerKind.Code23:
          return Rewired.ControlDeviceType.FlightStick;
        case JoystickInputManager.ControllerKind.Code22:
          return Rewired.ControlDeviceType.SteeringWheel;
        default:
          return Rewired.ControlDeviceType.Unknown;
      }
    }

    /// <summary>
    /// Builds hardware info and asks the factory for a map; on null it logs an error and leaves
    /// AxisCount and ButtonCount as they were.
    /// </summary>
    private void LoadHardwareMap()
    {
      this.hardwareMap = this.hardwareMapFactory(this.CreateHardwareInfo());
      if (this.hardwareMap == null)
      {
        Rewired.Logger.LogError((object) "Default hardware map not found!");
      }
      else
      {
        this.AxisCount = this.hardwareMap.axisCount;
        this.ButtonCount = this.hardwareMap.buttonCount;
      }
    }

    private void Refresh()
    {
    }

    /// <summary>
    /// The identifier concatenates platform, input source, display name, raw index and hash seed
    /// with no separators before formatting, so changing any of them, including setting a custom
    /// name, changes the identifier.
    /// </summary>
    private string BuildHardwareIdentifier()
    {
      string format = "{0}{1}{2}{3}{4}";
      object[] objArray = new object[5];
      objArray[0] = (object) Rewired.ReInput.currentPlatform.ToString();
      objArray[1] = (object) Rewired.InputSource.RawInput;
      // A custom name is used only when flagged and nonempty; otherwise the fallback name is used.
      objArray[2] = this.hasCustomName && !string.IsNullOrEmpty(this.customName) ? (object) this.customName : (object) this.fallbackName;
      objArray[3] = (object) this.rawIndex;
      objArray[4] = (object) this.hashSeedGuid;
      string hardwareString = string.Format(format, objArray);
      return Rewired.Utils.InputTools.FormatHardwareIdentifierString(hardwareString);
    }

    private void PopulateHardwareInfo(
      Rewired.BridgedControllerHWInfo info)
    {
      info.inputManagerSource = Rewired.InputSource.RawInput;
      info.inputSource = info.inputManagerSource;
      // Fills the hardware part of a bridged record; note the axis count comes from baseAxisIndex
      // while the button and hat counts are the raw ones.
      info.deviceType = this.GetDeviceType(this.mapData);
      info.hardwareIdentifier = this.BuildHardwareIdentifier();
      info.hardwareAxisCount = this.baseAxisIndex;
      info.hardwareButtonCount = this.RawButtonCount;
      info.hardwareHatCount = this.HatCount;
      info.hw_isBluetoothDevice = this.hasCustomName;
      info.hw_bluetoothDeviceName = !string.IsNullOrEmpty(this.customName) ? this.customName : string.Empty;
      info.hw_productName = this.fallbackName;
      info.hw_deviceGuid = this.instanceGuid;
      info.hw_productId = this.rawIndex;
      info.hw_pidVid = new Rewired.PidVid(this.hashSeedGuid);
      info.definitionMatchTag = this.productName;
    }

    private void PopulateControllerInfo(Rewired.BridgedController controller)
    {
      // Fills the hardware fields first, then the controller ones; hardwareMap must be non-null
      // here, so LoadHardwareMap must have found a map before this runs.
      this.PopulateHardwareInfo((Rewired.BridgedControllerHWInfo) controller);
      controller.sourceJoystick = this;
      controller.gameHardwareMap = this.hardwareMap.ToGameHardwareControllerMap();
      controller.instanceName = this.platformName;
      controller.productName = this.fallbackName;
      controller.isXInputDevice = this.isVirtual;
      controller.axisCount = this.AxisCount;
      controller.buttonCount = this.ButtonCount;
      controller.unknownControllerHats = this.BuildUnknownControllerHats();
      controller.controllerTypeGuid = this.hardwareGuid;
      controller.controllerExtension = this.extension;
    }

    /// <summary>
    /// Clears only the first AxisCount axes and ButtonCount buttons, so both arrays must be at
    /// least as long as the counts set by LoadHardwareMap.
    /// </summary>
    private void ResetButtonAndAxisValues()
    {
      int index1 = 0;
      while (index1 < this.AxisCount)
      {
        this.axisValues[index1] = 0.0f;
        ++index1;
      }
      int index2 = 0;
      while (index2 < this.ButtonCount)
      {
        this.buttonValues[index2] = false;
        ++index2;
      }
    }

    /// <summary>
    /// Only entries with an empty GUID get synthetic hats: two hats of eight consecutive button
    /// indices, 128–135 and 136–143, placed above the 128 buttons that button mappings read.
    /// </summary>
    private Rewired.UnknownControllerHat[] BuildUnknownControllerHats()
    {
      if (!this.hasEmptyGuid)
        return (Rewired.UnknownControllerHat[]) null;
      Rewired.UnknownControllerHat[] unknownControllerHatArray = new Rewired.UnknownControllerHat[2];
      for (int index = 0; index < 2; ++index)
      {
        int firstButton = 128 + index * 8;
        int[] elements = new int[8];
        elements[0] = firstButton;
        elements[1] = firstButton + 1;
        elements[2] = firstButton + 2;
        elements[3] = firstButton + 3;
        elements[4] = firstButton + 4;
        elements[5] = firstButton + 5;
        elements[6] = firstButton + 6;
        elements[7] = firstButton + 7;
        Rewired.UnknownControllerHat.HatButtons buttons = new Rewired.UnknownControllerHat.HatButtons(elements);
        unknownControllerHatArray[index] = new Rewired.UnknownControllerHat(buttons);
      }
      return unknownControllerHatArray;
    }

    /// <summary>
    /// Explicit release disposes the Owner and suppresses the finalizer, so the release logic runs
    /// at most once through this path.
    /// </summary>
    public void ReleaseResources()
    {
      this.ReleaseManagedResources(true);
      GC.SuppressFinalize((object) this);
    }

    /// <summary>
    /// The finalizer passes false, so Owner is not touched during finalization.
    /// </summary>
    ~ControllerEntry()
    {
      this.ReleaseManagedResources(false);
    }

    protected virtual void ReleaseManagedResources(
      bool disposing)
    {
      // The isActive flag marks release as done; once set, later calls return at once, which stops
      // a second Owner dispose.
      if (this.isActive)
        return;
      if (disposing && this.Owner != null)
        this.Owner.Dispose();
      this.isActive = true;
    }

    /// <summary>
    /// Comparison-style ordering by ascending inputManagerIdValue; equal values return 0, so
    /// sorting gives ties no defined order.
    /// </summary>
    public static int CompareByPriority(
      JoystickInputManager.ControllerEntry first,
      JoystickInputManager.ControllerEntry second)
    {
      if (first.inputManagerIdValue < second.inputManagerIdValue)
        return -1;
      return first.inputManagerIdValue > second.inputManagerIdValue ? 1 : 0;
    }

    /// <summary>
    /// Same ascending pattern as CompareByPriority, keyed on sequenceNumber.
    /// </summary>
    public static int CompareByIndex(
      JoystickInputManager.ControllerEntry first,
      JoystickInputManager.ControllerEntry second)
    {
      if (first.sequenceNumber < second.sequenceNumber)
        return -1;
      return first.sequenceNumber > second.sequenceNumber ? 1 : 0;
    }
  }

  private partial class HardwareJoystickSource : IDisposable
  {
    private const int FirstPayloadSize = 2;
    private const int SecondPayloadSize = 2;
    private const int MaxReportLength = 128;
    private const int ZeroOffset = 0;
    private const int ReportOffsetA = 264;
    private const int ReportOffsetB = 268;
    private readonly int reportIndex;
    private readonly Rewired.ButtonLoopSet buttonLoopSet;
    private readonly Rewired.Utils.Classes.Utility.DualRingReportBuffer reportBuffer;
    public readonly DeviceHandle InputSource;
    private readonly ControllerState pollingCursor;
    private JoystickInputManager.HatState hatState;
    private readonly ControllerState lastReport;
    private readonly object syncRoot;
    private byte[] currentReport;
    private byte[] previousReport;
    private bool isPolling;
    private ControllerState pendingReport;
    private bool isDisposed;

    /// <summary>
    /// Returns the effectiveValue array of the button loop set's current entry rather than filling
    /// a new array.
    /// </summary>
    public bool[] EffectiveButtonValues
    {
      get => this.buttonLoopSet.Current.effectiveValue;
    }
  }
}
