/*
 * Reads the current value of mapped joystick elements for a controller map request, so that an
 * axis becomes a float and a button becomes a bool. The values come from a hardware button array,
 * per-hat direction values and the cached axis values in EventQueue.ValueCacheView. The element
 * overloads of ReadAxisValue and IsButtonPressed branch on the element's source type. Axis sources
 * go through the DirectInputAxis overload, and hat sources go through GetHatAxisValue or
 * IsHatDirectionActive. Custom calculations are fed through TryGetAxisValue and TryGetButtonValue
 * before they are processed. Hat values are angles in hundredths of a degree, with 0 at up and
 * rising clockwise; a negative value means centered.
 */
using UnityEngine;
using System.Diagnostics;

using Rewired.Data;

using Rewired;
using Rewired.Config;
using Rewired.ComponentControls.Effects;
using Rewired.ControllerExtensions;
using Rewired.Utils;
using Rewired.Utils.Platforms.Windows;
using Rewired.Platforms;
using Rewired.Utils.Classes.Utility;
using Rewired.Utils.Classes.Data;
using Rewired.Utils.Interfaces;
using Rewired.Data.Mapping;
using Rewired.Interfaces;

using Joystick = Rewired.HardwareJoystickMap_InputManager;

#pragma warning disable 162, 219, 414

    internal partial class JoystickInputManager : PlatformInputManager, IDirectInputManager {

		private partial class ControllerMapRequest : IInputManagerJoystick, IInputManagerJoystickPublic {
			/// <summary>
			/// Turns one mapped axis element into a float by branching on its source type. An
			/// out-of-range index, a centered hat, a failed calculation or an unknown source type
			/// returns 0 rather than throwing.
			/// </summary>
			private float ReadAxisValue(HardwareJoystickMap.Platform_RawOrDirectInput.Axis_Base axis, bool[] hardwareButtons, int[] hatValues) {

				if (axis.sourceType == HardwareElementSourceTypeWithHat.Axis) {
                    #region Get Axis Value

                    // Only axis indices 1 through 31 are read. Index 0 and anything from 32 up
                    // count as unmapped and give 0.
                    if (axis.sourceAxis <= 0 || axis.sourceAxis >= 32) return 0.0f;
                    float value = ReadAxisValue((DirectInputAxis)axis.sourceAxis);

                    return value;
                    #endregion
				} else if (axis.sourceType == HardwareElementSourceTypeWithHat.Button) {
                    // The index must be below both ButtonCount and 128 before hardwareButtons is
                    // indexed, so a bad map entry gives 0 instead of an index exception.
                    if (axis.sourceButton >= 0 && axis.sourceButton < this.ButtonCount && axis.sourceButton < 128) {
                        if (!hardwareButtons[axis.sourceButton]) return 0.0f;
                        // A held button gives full deflection in the configured direction, +1 or
                        // -1. A released button gives 0, so the axis behaves digitally.
                        return (axis.buttonAxisContribution == Pole.Positive) ? 1.0f : -1.0f;
                    }
                    return 0.0f;
				} else if (axis.sourceType == HardwareElementSourceTypeWithHat.Hat) {
                    int sourceHat = axis.sourceHat;
                    // The hat index must be below the hardware hat count and no higher than 3, so
                    // that hatValues is never read past its range.
                    if(sourceHat >= HardwareHatCount || sourceHat < 0 || sourceHat >= 4) return 0.0f; // invalid index
                    int hatValue = hatValues[sourceHat];
                    // A negative hat value means the hat is centered, so the axis rests at 0.
                    if(hatValue < 0) return 0.0f; // no value

                    if (axis.sourceHatDirection == AxisDirection.Horizontal) { // Horizontal
                        float horiz = GetHatAxisValue(hatValue, AxisDirection.Horizontal);
                        // The range filter zeroes the unwanted half. For example, a hat pushed
                        // left (27000) gives -1 horizontally, which a Positive-range axis turns
                        // into 0.
                        switch(axis.sourceHatRange) {
                            case AxisRange.Full:
                                break;
                            case AxisRange.Positive:
                                if(horiz < 0) return 0.0f;
                                break;
                            case AxisRange.Negative:
                                if(horiz > 0) return 0.0f;
                                break;
                        }
                        // Inversion runs after the range filter, so a Positive-range inverted axis
                        // produces only 0 or -1.
                        if(axis.invert) horiz *= -1.0f;
                        return horiz;
                    } else { // Vertical
                        // Vertical follows the same filter-then-invert order. Up-leaning values
                        // give +1 and down-leaning values give -1.
                        float vert = GetHatAxisValue(hatValue, AxisDirection.Vertical);
                        switch(axis.sourceHatRange) {
                            case AxisRange.Full:
                                break;
                            case AxisRange.Positive:
                                if(vert < 0) return 0.0f;
                                break;
                            case AxisRange.Negative:
                                if(vert > 0) return 0.0f;
                                break;
                        }
                        if(axis.invert) vert *= -1.0f;
                        return vert;
                    }
				} else if (axis.sourceType == HardwareElementSourceTypeWithHat.CustomCalculation) {
                    #region Get Custom Calculation Value

                    // A custom calculation must exist and be declared to produce a float.
                    // Otherwise the axis reads 0.
                    var customCalc = ((HardwareJoystickMap.Platform_RawOrDirectInput.Element)axis).customCalculation;
                    if (customCalc == null) return 0.0f;
                    if (customCalc.ResultType != TypeWrapper.DataType.Float) return 0.0f;

                    var sourceData = ((HardwareJoystickMap.Platform_RawOrDirectInput.Element)axis).customCalculationSourceData;
                    if (sourceData == null) return 0.0f;

                    // Add all axis source data to calculation
                    for (int i = 0; i < sourceData.Length; i++) {
                        if (sourceData[i] == null) continue;
                        // Null entries are skipped, and only Axis-type sources feed the
                        // calculation. The order of the entries in sourceData is the order in
                        // which values reach AddData.
                        HardwareElementSourceTypeWithHat sourceType = (HardwareElementSourceTypeWithHat)sourceData[i].sourceType;
                        switch (sourceType) {
                            case HardwareElementSourceTypeWithHat.Axis:
                                float addValue;
                                if (!TryGetAxisValue(sourceData[i], out addValue)) continue;
                                // A source whose value cannot be read is left out rather than
                                // added as 0, so the calculation can receive fewer inputs than
                                // sourceData has entries.
                                customCalc.AddData(addValue);
                                break;
                        }
                    }

                    // Process custom calculation
                    if (!customCalc.Process()) return 0.0f;
                    // The result type is checked again after Process, because the float cast below
                    // is only valid for a float result.
                    if (customCalc.Result.type != TypeWrapper.DataType.Float) return 0.0f;
                    return (float)customCalc.Result;

                    #endregion
                } else {
                    // Any other source type contributes nothing.
                    return 0.0f;
                }
			}

            /// <summary>
            /// Maps each DirectInput axis identifier to one fixed field of the cached value view.
            /// Changing an entry here changes every axis and axis-sourced button that names that
            /// identifier.
            /// </summary>
            private float ReadAxisValue(DirectInputAxis axis) {
                switch (axis) {
                    case DirectInputAxis.XAxis:
                        return EventQueue.ValueCacheView.AxisLeftTrigger;
                    case DirectInputAxis.YAxis:
                        return EventQueue.ValueCacheView.AxisLeftStickY;
                    case DirectInputAxis.ZAxis:
                        return EventQueue.ValueCacheView.AxisRightStickX;
                    case DirectInputAxis.RotationXAxis:
                        return EventQueue.ValueCacheView.AxisDpadX;
                    case DirectInputAxis.RotationYAxis:
                        return EventQueue.ValueCacheView.AxisDpadY;
                    case DirectInputAxis.RotationZAxis:
                        return EventQueue.ValueCacheView.AxisMisc1;
                    case DirectInputAxis.SliderAxis0:
                        return EventQueue.ValueCacheView.TriggerAxes[0];
                    case DirectInputAxis.SliderAxis1:
                        return EventQueue.ValueCacheView.TriggerAxes[1];
                    case DirectInputAxis.VelocityXAxis:
                        return EventQueue.ValueCacheView.AxisMisc2;
                    case DirectInputAxis.VelocityYAxis:
                        return EventQueue.ValueCacheView.AxisMisc3;
                    case DirectInputAxis.VelocityZAxis:
                        return EventQueue.ValueCacheView.AxisMisc4;
                    case DirectInputAxis.AngularVelocityXAxis:
                        return EventQueue.ValueCacheView.AxisMisc5;
                    case DirectInputAxis.AngularVelocityYAxis:
                        return EventQueue.ValueCacheView.AxisMisc6;
                    case DirectInputAxis.AngularVelocityZAxis:
                        return EventQueue.ValueCacheView.AxisMisc7;
                    case DirectInputAxis.VelocitySliderAxis0:
                        return EventQueue.ValueCacheView.SliderAxes[0];
                    case DirectInputAxis.VelocitySliderAxis1:
                        return EventQueue.ValueCacheView.SliderAxes[1];
                    case DirectInputAxis.AccelerationXAxis:
                        return EventQueue.ValueCacheView.AxisMisc8;
                    case DirectInputAxis.AccelerationYAxis:
                        return EventQueue.ValueCacheView.AxisMisc9;
                    case DirectInputAxis.AccelerationZAxis:
                        return EventQueue.ValueCacheView.AxisMisc10;
                    case DirectInputAxis.AngularAccelerationXAxis:
                        return EventQueue.ValueCacheView.AxisMisc11;
                    case DirectInputAxis.AngularAccelerationYAxis:
                        return EventQueue.ValueCacheView.AxisMisc12;
                    case DirectInputAxis.AngularAccelerationZAxis:
                        return EventQueue.ValueCacheView.AxisMisc13;
                    case DirectInputAxis.AccelerationSliderAxis0:
                        return EventQueue.ValueCacheView.LeftStickAxes[0];
                    case DirectInputAxis.AccelerationSliderAxis1:
                        return EventQueue.ValueCacheView.LeftStickAxes[1];
                    case DirectInputAxis.ForceXAxis:
                        return EventQueue.ValueCacheView.AxisMisc14;
                    case DirectInputAxis.ForceYAxis:
                        return EventQueue.ValueCacheView.AxisMisc15;
                    case DirectInputAxis.ForceZAxis:
                        return EventQueue.ValueCacheView.AxisMisc16;
                    case DirectInputAxis.TorqueXAxis:
                        return EventQueue.ValueCacheView.AxisMisc17;
                    case DirectInputAxis.TorqueYAxis:
                        return EventQueue.ValueCacheView.AxisMisc18;
                    case DirectInputAxis.TorqueZAxis:
                        return EventQueue.ValueCacheView.AxisMisc19;
                    case DirectInputAxis.ForceSliderAxis0:
                        return EventQueue.ValueCacheView.RightStickAxes[0];
                    case DirectInputAxis.ForceSliderAxis1:
                        return EventQueue.ValueCacheView.RightStickAxes[1];
                    default:
                        // Identifiers without a case, including those inside the 1 to 31 range
                        // checked by callers, read as 0.
                        return 0.0f; // invalid index
                }
            }

			/// <summary>
			/// Decides whether one mapped button element is down by branching on its source type.
			/// Invalid indices, unknown hat directions and failed calculations all fall through to
			/// false.
			/// </summary>
			private bool IsButtonPressed(HardwareJoystickMap.Platform_RawOrDirectInput.Button_Base button, bool[] hardwareButtons, int[] hatValues) {
				if (button.sourceType == HardwareElementSourceTypeWithHat.Button) {
					// Suppression is checked first, so any listed button being held reports this
					// button as up. These indices are used directly, so they must be valid for
					// hardwareButtons.
					if (button.ignoreIfButtonsActive) {
						for (int i = 0; i < button.ignoreIfButtonsActiveButtons.Length; i++) {
							if (hardwareButtons[button.ignoreIfButtonsActiveButtons[i]]) return false; // tracked button is down
						}
					}
					// In chord mode every listed button must be down and sourceButton is ignored.
					// An empty list leaves anyPressed false, so an empty chord never reports
					// pressed.
					if (button.requireMultipleButtons) {
						bool anyPressed = false;
						for (int i = 0; i < button.requiredButtons.Length; i++) {
							if (!hardwareButtons[button.requiredButtons[i]]) return false; // required button is up
							anyPressed = true;
						}
						return anyPressed;
					}
                    // This is the same bounds rule as the axis path, so an unmapped or oversized
                    // index reads as up.
                    if (button.sourceButton < 0 || button.sourceButton >= ButtonCount || button.sourceButton >= 128) return false;
                    return hardwareButtons[button.sourceButton];
				} else if(button.sourceType == HardwareElementSourceTypeWithHat.Axis) {
                    // Only axis indices 1 through 31 are read, the same as in the axis path.
                    if (button.sourceAxis <= 0 || button.sourceAxis >= 32) return false;
                    float axisValue = ReadAxisValue((DirectInputAxis)button.sourceAxis);
					// The dead zone is inclusive. With a dead zone of 0.25, a value of 0.25 is up
					// and 0.3 may be down.
					if (MathTools.Abs(axisValue) <= button.axisDeadZone) return false;
					// Past the dead zone, the sign must match the configured pole. For example,
					// -0.6 counts only for a Negative pole.
					if (button.sourceAxisPole == Pole.Positive) {
						if (axisValue < 0.0f) return false;
					} else {
						if (axisValue > 0.0f) return false;
					}
					return true;
				} else if (button.sourceType == HardwareElementSourceTypeWithHat.Hat) {
                    int sourceHat = button.sourceHat;
                    // The hat index is bounded by the hardware hat count and by 4, as in the axis
                    // path.
                    if(sourceHat >= HardwareHatCount || sourceHat < 0 || sourceHat >= 4) return false; // invalid index
					// Both hat types number directions 0 to 7 clockwise from Up. The hat type is
					// passed on, and it alone decides how wide a match window IsHatDirectionActive
					// uses.
					switch(button.sourceHatType) {
						case HatType.Cardinal:
							switch(button.sourceHatDirection) {
								case HatDirection.Up: return IsHatDirectionActive(hatValues[sourceHat], 0, button.sourceHatType);
								case HatDirection.UpRight: return IsHatDirectionActive(hatValues[sourceHat], 1, button.sourceHatType);
								case HatDirection.Right: return IsHatDirectionActive(hatValues[sourceHat], 2, button.sourceHatType);
								case HatDirection.DownRight: return IsHatDirectionActive(hatValues[sourceHat], 3, button.sourceHatType);
								case HatDirection.Down: return IsHatDirectionActive(hatValues[sourceHat], 4, button.sourceHatType);
								case HatDirection.DownLeft: return IsHatDirectionActive(hatValues[sourceHat], 5, button.sourceHatType);
								case HatDirection.Left: return IsHatDirectionActive(hatValues[sourceHat], 6, button.sourceHatType);
								case HatDirection.UpLeft: return IsHatDirectionActive(hatValues[sourceHat], 7, button.sourceHatType);
							}
							break;
						case HatType.Intercardinal:
							switch(button.sourceHatDirection) {
								case HatDirection.Up: return IsHatDirectionActive(hatValues[sourceHat], 0, button.sourceHatType);
								case HatDirection.UpRight: return IsHatDirectionActive(hatValues[sourceHat], 1, button.sourceHatType);
								case HatDirection.Right: return IsHatDirectionActive(hatValues[sourceHat], 2, button.sourceHatType);
								case HatDirection.DownRight: return IsHatDirectionActive(hatValues[sourceHat], 3, button.sourceHatType);
								case HatDirection.Down: return IsHatDirectionActive(hatValues[sourceHat], 4, button.sourceHatType);
								case HatDirection.DownLeft: return IsHatDirectionActive(hatValues[sourceHat], 5, button.sourceHatType);
								case HatDirection.Left: return IsHatDirectionActive(hatValues[sourceHat], 6, button.sourceHatType);
								case HatDirection.UpLeft: return IsHatDirectionActive(hatValues[sourceHat], 7, button.sourceHatType);
							}
							break;
					}
				} else if(button.sourceType == HardwareElementSourceTypeWithHat.CustomCalculation) {
                    // With no calculation or no source data, control reaches the final return
                    // false.
                    var customCalc = ((HardwareJoystickMap.Platform_RawOrDirectInput.Element)button).customCalculation;
                    if (customCalc != null) {
                        var sourceData = ((HardwareJoystickMap.Platform_RawOrDirectInput.Element)button).customCalculationSourceData;
                        if (sourceData != null) {

                            // Get additional values from source map
                            for (int i = 0; i < sourceData.Length; i++) {
                                if (sourceData[i] == null) continue;
                                HardwareElementSourceTypeWithHat sourceType = (HardwareElementSourceTypeWithHat)sourceData[i].sourceType;
                                switch (sourceType) {
                                    case HardwareElementSourceTypeWithHat.Axis:
                                        float addValue;
                                        if (!TryGetAxisValue(sourceData[i], out addValue)) continue;
                                        // Axis inputs are turned into digital values at 0.5. For
                                        // example, 0.49 adds 0 and 0.5 adds 1.
                                        customCalc.AddData(addValue >= 0.5f ? 1.0f : 0.0f);
                                        break;
                                    case HardwareElementSourceTypeWithHat.Button:
                                        bool addValue0;
                                        if (!TryGetButtonValue(sourceData[i], hardwareButtons, out addValue0)) continue;
                                        // Button sources add 1 when held and 0 when released, and
                                        // unreadable sources are skipped.
                                        customCalc.AddData(addValue0 ? 1.0f : 0.0f);
                                        break;
                                }
                            }

                            // Process custom calculation
                            if (customCalc.Process()) {
                                // Only a bool result counts. It reports pressed when its float
                                // conversion is nonzero, and any other result type reports up.
                                if (customCalc.Result.type == TypeWrapper.DataType.Bool) {
                                    return (float)customCalc.Result != 0.0f;
                                }
                            }
                        }
                    }
				}
				// This is reached by unmatched hat directions, an unrecognised hat type, and
				// custom calculations that are missing, fail or return a non-bool result.
				return false;
			}

			/// <summary>
			/// Tests whether a hat angle falls inside the window for direction index queried, where
			/// 0 is Up and indices run clockwise in 45-degree steps.
			/// </summary>
			private bool IsHatDirectionActive(int current, int queried, HatType queryType) {
				if(current < 0) return false; // no hat
                // For unknown controllers the helper may change queryType through ref. When it
                // returns false, the direction reports inactive.
                if(DefaultHardwareMap.isUnknownController && !InputTools.HandleForced4WayHatsOnUnknownControllers(queried, ref queryType)) return false;

				// Each direction index is 4500 hundredths of a degree apart, so queried 2 (Right)
				// gives a center of 9000.
				int step = 4500;
				int mid = step * queried;

				// Cardinal only matches the exact direction value
				if(queryType == HatType.Cardinal && current != mid) return false;

				// A Cardinal query reaching this point already equals mid exactly, so its window
				// test below always passes. The window matters only for Intercardinal, where Right
				// accepts any value strictly between 0 and 18000.
				int leftup; // Not technically the left, but from the left to center
				int primaryRange;
				if(queryType == HatType.Cardinal) {
					leftup = 31500;
					primaryRange = 4500;
				} else {
					leftup = 27000;
					primaryRange = 9000;
				}

				// Up is special case - values left of center wrap around
				if(queried == 0 && current > leftup) {
					// This shifts the upper-left values below zero so Up's window can straddle 0.
					// For example, an Intercardinal Up with 31500 becomes -4500, which lies inside
					// (-9000, 9000). 27000 (Left) is not shifted and fails.
					current -= 36000;
				}

				// Cardinal has a +/- 4500 window, intercardinal has a +/- 9000 window
				// Compare current value with query value
				if(current < (mid + primaryRange) && current > (mid - primaryRange)) return true;
				// The bounds are exclusive, so for Intercardinal Right the values 0 and 18000 are
				// outside.
				return false;
			}

		    /// <summary>
		    /// Converts a hat angle to -1, 0 or +1 along one axis. Exact boundary angles give 0.
		    /// Horizontally, 0 (Up) and 18000 (Down) give 0, and 4500 gives +1. Vertically, 9000
		    /// and 27000 give 0, 0 gives +1 and 22500 gives -1.
		    /// </summary>
		    private float GetHatAxisValue(int dirValue, AxisDirection output) {
		        if (dirValue < 0) return 0.0f;

		        if (output == AxisDirection.Horizontal) {
		            if (dirValue > 0 && dirValue < 18000) return 1.0f; // right
		            if (dirValue > 18000) return -1.0f; // left
		        } else {
		            if (dirValue > 27000 || dirValue < 9000) return 1.0f;
		            if (dirValue < 27000 && dirValue > 9000) return -1.0f;
		        }

		        // This covers the exact boundary angles on either axis, where the hat has no
		        // component in that direction.
		        return 0.0f;
		    }

		}

    }
