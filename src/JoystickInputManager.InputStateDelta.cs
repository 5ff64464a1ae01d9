/*
 * Tracks frame-to-frame change in a joystick HID report. InputStateDelta compares a source report
 * with the last state in which it saw a change, giving per-axis differences and per-button changed
 * flags. ComputeDelta is called with the current time; it fills Delta, sets HasChanged and only
 * then advances the stored previous state. CurrentState, Delta, HasChanged and ElapsedTime are
 * read after that call. ControllerIdPool, nested in the same manager, holds a list of
 * InputSnapshot entries.
 */
using UnityEngine;
using System.Collections.Generic;
using Rewired;

internal partial class JoystickInputManager : PlatformInputManager, IJoystickInputSource {


private class InputStateDelta {
private float frameTime;
/// <summary>
/// Set once by the constructor and never written here, but read on every ComputeDelta call, so
/// whatever fills it decides what the next delta sees.
/// </summary>
private HidReportState currentState;
public HidReportState CurrentState {
get{
return currentState;
}
}
/// <summary>
/// The last state that produced a change. It starts as a fresh HidReportState, so the first delta
/// is measured against that object's initial values.
/// </summary>
private HidReportState previousState;
/// <summary>
/// Axes hold current minus previous. Buttons hold true where the pressed state differs, not whether
/// the button is down.
/// </summary>
private HidReportState deltaState;
public HidReportState Delta {
get{
return deltaState;
}
}
private bool hasChanged;
public bool HasChanged {
get{
return hasChanged;
}
}
private float elapsedTime;
public float ElapsedTime {
get{
return elapsedTime;
}
}
public InputStateDelta(HidReportState sourceState) {
currentState = sourceState;
previousState = new HidReportState();
deltaState = new HidReportState();
}
public void ComputeDelta(float time) {
frameTime = time;
// Example: axis0 is 0.75 now and 0.5 in previousState, so the delta is 0.25. HasChanged becomes
// true and previousState.axis0 becomes 0.75. The next call with 0.75 gives 0 there.
deltaState.axis0 = currentState.axis0 - previousState.axis0;
deltaState.axis1 = currentState.axis1 - previousState.axis1;
deltaState.axis2 = currentState.axis2 - previousState.axis2;
deltaState.axis3 = currentState.axis3 - previousState.axis3;
deltaState.axis4 = currentState.axis4 - previousState.axis4;
deltaState.axis5 = currentState.axis5 - previousState.axis5;
deltaState.axis6 = currentState.axis6 - previousState.axis6;
deltaState.axis7 = currentState.axis7 - previousState.axis7;
deltaState.axis8 = currentState.axis8 - previousState.axis8;
deltaState.axis9 = currentState.axis9 - previousState.axis9;
deltaState.axis10 = currentState.axis10 - previousState.axis10;
deltaState.axis11 = currentState.axis11 - previousState.axis11;
deltaState.axis12 = currentState.axis12 - previousState.axis12;
deltaState.axis13 = currentState.axis13 - previousState.axis13;
deltaState.axis14 = currentState.axis14 - previousState.axis14;
deltaState.axis15 = currentState.axis15 - previousState.axis15;
deltaState.axis16 = currentState.axis16 - previousState.axis16;
deltaState.axis17 = currentState.axis17 - previousState.axis17;
deltaState.axis18 = currentState.axis18 - previousState.axis18;
deltaState.axis19 = currentState.axis19 - previousState.axis19;
deltaState.axis20 = currentState.axis20 - previousState.axis20;
deltaState.axis21 = currentState.axis21 - previousState.axis21;
deltaState.axis22 = currentState.axis22 - previousState.axis22;
deltaState.axis23 = currentState.axis23 - previousState.axis23;
// Each loop takes its length from currentState and uses it to index previousState and deltaState.
// Those arrays must be at least as long, or an IndexOutOfRangeException is thrown.
for (int i = 0; i < currentState.buttons.Length; i++) {
deltaState.buttons[i] = currentState.buttons[i] != previousState.buttons[i];
}
for (int i = 0; i < currentState.axisArray0.Length; i++) {
deltaState.axisArray0[i] = currentState.axisArray0[i] - previousState.axisArray0[i];
}
for (int i = 0; i < currentState.axisArray1.Length; i++) {
deltaState.axisArray1[i] = currentState.axisArray1[i] - previousState.axisArray1[i];
}
for (int i = 0; i < currentState.axisArray2.Length; i++) {
deltaState.axisArray2[i] = currentState.axisArray2[i] - previousState.axisArray2[i];
}
for (int i = 0; i < currentState.axisArray3.Length; i++) {
deltaState.axisArray3[i] = currentState.axisArray3[i] - previousState.axisArray3[i];
}
for (int i = 0; i < currentState.axisArray4.Length; i++) {
deltaState.axisArray4[i] = currentState.axisArray4[i] - previousState.axisArray4[i];
}
// ElapsedTime holds the time of the last call that saw a change, not of every call. With no change it
// keeps its old value.
hasChanged = HasAnyChange();
if (hasChanged) {
elapsedTime = time;
// Copying only on change is enough, because a zero delta everywhere means current already matches
// previous.
previousState.CopyFrom(currentState);
}
}
/// <summary>
/// Copies frameTime, previousState and deltaState from source. currentState stays this instance's
/// own source, and hasChanged and elapsedTime keep their values until the next ComputeDelta.
/// </summary>
public void CopyFrom(JoystickInputManager.InputStateDelta source) {
frameTime = source.frameTime;
previousState.CopyFrom(source.previousState);
deltaState.CopyFrom(source.deltaState);
}
/// <summary>
/// Returns on the first nonzero axis or changed button. It reads the delta only, so ComputeDelta
/// must have filled deltaState before this runs.
/// </summary>
private bool HasAnyChange() {
if (deltaState.axis0 != 0) return true;
if (deltaState.axis1 != 0) return true;
if (deltaState.axis2 != 0) return true;
if (deltaState.axis3 != 0) return true;
if (deltaState.axis4 != 0) return true;
if (deltaState.axis5 != 0) return true;
if (deltaState.axis6 != 0) return true;
if (deltaState.axis7 != 0) return true;
if (deltaState.axis8 != 0) return true;
if (deltaState.axis9 != 0) return true;
if (deltaState.axis10 != 0) return true;
if (deltaState.axis11 != 0) return true;
if (deltaState.axis12 != 0) return true;
if (deltaState.axis13 != 0) return true;
if (deltaState.axis14 != 0) return true;
if (deltaState.axis15 != 0) return true;
if (deltaState.axis16 != 0) return true;
if (deltaState.axis17 != 0) return true;
if (deltaState.axis18 != 0) return true;
if (deltaState.axis19 != 0) return true;
if (deltaState.axis20 != 0) return true;
if (deltaState.axis21 != 0) return true;
if (deltaState.axis22 != 0) return true;
if (deltaState.axis23 != 0) return true;
for (int i = 0; i < currentState.buttons.Length; i++) {
if (deltaState.buttons[i]) return true;
}
for (int i = 0; i < currentState.axisArray0.Length; i++) {
if (deltaState.axisArray0[i] != 0) return true;
}
for (int i = 0; i < currentState.axisArray1.Length; i++) {
if (deltaState.axisArray1[i] != 0) return true;
}
for (int i = 0; i < currentState.axisArray2.Length; i++) {
if (deltaState.axisArray2[i] != 0) return true;
}
for (int i = 0; i < currentState.axisArray3.Length; i++) {
if (deltaState.axisArray3[i] != 0) return true;
}
for (int i = 0; i < currentState.axisArray4.Length; i++) {
if (deltaState.axisArray4[i] != 0) return true;
}
return false;
}
}
private partial class ControllerIdPool {
private List<InputSnapshot> entries;
/// <summary>
/// The pool starts with no entries.
/// </summary>
public ControllerIdPool() {
entries = new List<InputSnapshot>();
}
}
}
