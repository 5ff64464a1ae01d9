/*
 * Turns raw keyboard events into per-key pressed states for a unified keyboard controller, keeping
 * one set of states for each configured update loop. ProcessRawKeyEvent splits generic Shift,
 * Control and Alt keys into left and right keys. It then passes each event, under syncRoot, to
 * every KeyboardUpdateState, which maps it through TranslateKeyCodes and keyCodeToButtonIndex into
 * one of 132 button slots. UpdateInputData later copies the current loop's held-or-tapped values
 * out. Event handlers subscribed in the constructor reset or clear these states on focus, pause,
 * count and frame changes until Dispose unsubscribes them.
 */
using System;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Collections.Generic;
using UnityEngine;
using Rewired;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Config;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Libraries.SharpDX.Windows.Forms;
using Rewired.Libraries.SharpDX.RawInput;

internal class KeyboardInputSource : IDisposable, IUnifiedKeyboardSource {
private readonly object syncRoot = new object();
/// <summary>
/// Builds one KeyboardUpdateState per update loop in the setting, slot o matching the o-th loop
/// type, then subscribes to the ReInput events; the subscriptions stay until Dispose runs.
/// </summary>
public KeyboardInputSource(UpdateLoopSetting updateLoopSetting) {
UpdateKeyboardCount();
updateStates=new UpdateLoopDataSet<KeyboardUpdateState>(updateLoopSetting);
using(var tempList=TempListPool.GetTList<UpdateLoopType>(3)) {
var updateLoops = tempList.list;
EnumConverter.ToUpdateLoopTypes(updateLoopSetting,updateLoops);
for(int o=0;o<updateLoops.Count;o++) updateStates[o]=new KeyboardUpdateState(updateLoops[o]); }
isInputAllowed=ReInput.IsInputAllowed(ControllerType.Keyboard);
ReInput.ApplicationFocusChangedEvent+=OnApplicationFocusChanged;
ReInput.EditorPauseChangedEvent+=OnEditorPauseChanged;
ReInput.UpdateEndedEvent+=OnUpdateEnded;
ReInput.TimeScalePauseChangedEvent+=OnTimeScalePauseChanged; }
/// <summary>
/// Switching the active loop re-reads whether keyboard input is allowed, since that check can
/// depend on the loop.
/// </summary>
public void SetUpdateLoop(UpdateLoopType a) {
updateStates.SetUpdateLoop(a);
isInputAllowed=ReInput.IsInputAllowed(ControllerType.Keyboard); }
/// <summary>
/// Events arriving while input is disallowed are dropped. Generic modifier keys are rewritten to a
/// side-specific key first, because TranslateKeyCodes maps only the left and right variants of
/// Shift and Control.
/// </summary>
public void ProcessRawKeyEvent(RawKeyboardEvent a) {
if(!isInputAllowed) return;
Keys o=a.Key;
switch(o) {
case Keys.ShiftKey: {
// Mapping the scan code to an extended virtual key can already name the side; if so, no state
// polling is needed.
a.Key=(Keys)(int)NativeMouseApi.MapVirtualKey((uint)a.MakeCode,NativeStatus.MAPVK_VSC_TO_VK_EX);
if(a.Key==Keys.LShiftKey||a.Key==Keys.RShiftKey) break;
KeyState state=a.State;
bool isDown=state==KeyState.KeyFirst||state==KeyState.SystemKeyDown||state==KeyState.KeyLast;
bool s=!((NativeMouseApi.JWhhDelKzkaXbJWRNOBgEoYHTKc(0xa0)&0x8000)==0);
bool p=!((NativeMouseApi.JWhhDelKzkaXbJWRNOBgEoYHTKc(0xa1)&0x8000)==0);
// A press is sent once for each side whose polled state has the high bit set, as its own event
// through the recursive call, which skips this case because the key is no longer ShiftKey.
if(isDown) {
bool x=!((NativeMouseApi.eEHlQqsONugyeLeOzjEmxSlPGHb(0xa0)&0x8000)==0);
bool l=!((NativeMouseApi.eEHlQqsONugyeLeOzjEmxSlPGHb(0xa1)&0x8000)==0);
if(x) {
a.Key=Keys.LShiftKey;
ProcessRawKeyEvent(a); }
if(l) {
a.Key=Keys.RShiftKey;
ProcessRawKeyEvent(a); }
return; }
// On release the polled states tell which side stays held: when both are still down nothing is
// released; when neither is, both sides get the release so no Shift is left stuck.
if(s&&p) return;
if(s) a.Key=Keys.RShiftKey;
else if(p) a.Key=Keys.LShiftKey;
else {
a.Key=Keys.LShiftKey;
ProcessRawKeyEvent(a);
a.Key=Keys.RShiftKey;
ProcessRawKeyEvent(a);
return; }
break; }
case Keys.ControlKey: {
// Control events whose scan code maps to neither side are dropped. Otherwise flag bit 0x2 picks
// the right-hand key, the same test used for Alt and for Return.
Keys mappedKey=(Keys)(int)NativeMouseApi.MapVirtualKey((uint)a.MakeCode,NativeStatus.MAPVK_VSC_TO_VK_EX);
if(mappedKey!=Keys.LControlKey&&mappedKey!=Keys.RControlKey) return;
a.Key=((short)a.ScanCodeFlags&0x2)!=0?Keys.RControlKey:Keys.LControlKey;
break; }
case Keys.Menu:
a.Key=((short)a.ScanCodeFlags&0x2)!=0?Keys.RMenu:Keys.LMenu;
break; }
// Every update loop's state receives the same event, so each loop sees the full press and release
// sequence.
lock(syncRoot) {
int count=updateStates.Count;
for(int i=0;i<count;i++)
updateStates[i].ProcessEvent(a); } }
public void OnInputReset(bool a) {
ResetAllStates(); }
/// <summary>
/// UpdateKeyboardCount returns the change in count; only a drop, for example 2 to 1 giving -1,
/// clears all key states.
/// </summary>
public void OnKeyboardCountChanged(bool a) {
if(UpdateKeyboardCount()<0) ResetAllStates(); }
/// <summary>
/// Reads the configured keyboard count, defaulting to 1 when the setting is absent, and returns new
/// minus old.
/// </summary>
private int UpdateKeyboardCount() {
int a=keyboardCount;
int o;
if(ConfigReader.HQhsWuiQkUSEGRNJyLzAnlaOQkW(ConfigKey.OQnXBKSHLxfbmBlIdiYmcHyzCjML,out o)) keyboardCount=o;
else keyboardCount=1;
return keyboardCount-a; }
/// <summary>
/// On losing focus, states are cleared only if keyboard input is no longer allowed, so held keys
/// cannot stay pressed while the application ignores input.
/// </summary>
private void OnApplicationFocusChanged(bool a) {
isInputAllowed=ReInput.IsInputAllowed(ControllerType.Keyboard);
if(a) return;
if(!isInputAllowed) ResetAllStates(); }
private void OnEditorPauseChanged(bool a) {}
/// <summary>
/// Acts only when flag 0x2 of the configured update loop is set. It clears just the fixed-update
/// set's taps, so a tap is not reported again after a time-scale pause change.
/// </summary>
private void OnTimeScalePauseChanged(bool a) {
if(((int)ReInput.configVars.updateLoop&0x2)==0) return;
isInputAllowed=ReInput.IsInputAllowed(ControllerType.Keyboard);
lock(syncRoot) updateStates[updateStates.fixedUpdateSetIndex].ClearTapStates(); }
/// <summary>
/// Called at the end of each update loop, so taps of that loop clear once a new frame has begun.
/// </summary>
private void OnUpdateEnded(UpdateLoopType a) {
lock(syncRoot) updateStates.Get(a).OnUpdate(); }
private void ResetAllStates() {
lock(syncRoot) {
int count=updateStates.Count;
for(int o=0;o<count;o++)
updateStates[o].ResetStates(); } }
public InputSource SourceType {
get {
return InputSource.UnifiedKeyboard; } }
private HardwareControllerMap_Game controllerMap;
/// <summary>
/// Built on first access and then reused.
/// </summary>
public HardwareControllerMap_Game ControllerMap {
get {
if(controllerMap==null)
controllerMap=CreateControllerMap();
return controllerMap; } }
/// <summary>
/// 132 button slots; every per-loop state array and the controller map use this size.
/// </summary>
private const int KeyCount=0x84;
public int ButtonCount {
get {
return KeyCount; } }
private UpdateLoopDataSet<KeyboardUpdateState> updateStates;
private bool isInputAllowed;
/// <summary>
/// Maps a KeyCode's integer value to a button slot, with -1 for codes that have no slot.
/// </summary>
private static readonly int[] keyCodeToButtonIndex=null;
private int keyboardCount;
private static readonly int maxKeyCodeValue;
/// <summary>
/// Reads from the active loop's state under the same lock that guards event processing.
/// </summary>
public void UpdateInputData(ControllerDataUpdater dataUpdater) {
lock(syncRoot) updateStates.Current.CopyButtonValues(dataUpdater); }
public void Clear() {
ResetAllStates(); }
/// <summary>
/// Creates one button element per slot, with id equal to the slot index and name from
/// Consts.keyboardKeyNames; the map has no axes.
/// </summary>
private static HardwareControllerMap_Game CreateControllerMap() {
var elements=new ControllerElementIdentifier[KeyCount];
for(int o=0;o<elements.Length;o++)
elements[o]=new ControllerElementIdentifier(o,Consts.keyboardKeyNames[o],Consts.keyboardKeyNames[o],string.Empty,ControllerElementType.Button,true);
var elementIds=new int[KeyCount];
for(int o=0;o<KeyCount;o++)
elementIds[o]=elements[o].id;
var buttonInfo=new HardwareButtonInfo[KeyCount];
for(int o=0;o<KeyCount;o++)
buttonInfo[o]=new HardwareButtonInfo();
return new HardwareControllerMap_Game("Keyboard",default(HardwareControllerMapIdentifier),elements,elementIds,new int[0],new AxisCalibrationData[0],new AxisRange[0],new HardwareAxisInfo[0],buttonInfo,null); }
/// <summary>
/// Builds the per-layout OEM key tables and the reverse key lookup. Layout 1033's table is the
/// fallback used by TryGetLocalizedKeyCode.
/// </summary>
static KeyboardInputSource() {
lastKeyboardIdentifier=NativeStatus.KeyboardIdentifier.United_States_English;
keyboardIdentifierValues=(int[])Enum.GetValues(typeof(NativeStatus.KeyboardIdentifier));
localizedKeyCodes=new Dictionary<int,Dictionary<int,KeyCode>>();
localizedKeyCodes.Add(1033,new Dictionary<int,KeyCode> {
{222,KeyCode.Quote},
{188,KeyCode.Comma},
{189,KeyCode.Minus},
{190,KeyCode.Period},
{191,KeyCode.Slash},
{186,KeyCode.Semicolon},
{187,KeyCode.Equals},
{219,KeyCode.LeftBracket},
{220,KeyCode.Backslash},
{221,KeyCode.RightBracket},
{192,KeyCode.BackQuote},
{223,KeyCode.BackQuote} });
localizedKeyCodes.Add(2057,new Dictionary<int,KeyCode> {
{223,KeyCode.BackQuote},
{192,KeyCode.Quote} });
localizedKeyCodes.Add(1106,new Dictionary<int,KeyCode> {
{223,KeyCode.BackQuote},
{192,KeyCode.Quote} });
localizedKeyCodes.Add(1031,new Dictionary<int,KeyCode> {
{219,KeyCode.Backslash},
{221,KeyCode.BackQuote} });
oemKeys=new int[]{
186,191,192,219,220,221,222,223,226,226,254,221,188,189,219,190,220,187,191,222,186,192 };
var keyValues=Consts._keyboardKeyValues;
int keyValueCount=keyValues.Length;
// maxKeyCodeValue starts at 0 and grows to the largest key value, so the lookup array covers every
// value in Consts._keyboardKeyValues.
for(int o=0;o<keyValueCount;o++) {
if(keyValues[o]>maxKeyCodeValue)
maxKeyCodeValue=keyValues[o]; }
// Every entry starts at -1, then each key value points to its own index; for example keyValues[5]
// == 97 sets entry 97 to 5, and a repeated value keeps its last index.
keyCodeToButtonIndex=new int[maxKeyCodeValue+1];
ArrayTools.Fill(keyCodeToButtonIndex,-1);
for(int o=0;o<keyValueCount;o++)
keyCodeToButtonIndex[keyValues[o]]=o; }
/// <summary>
/// Holds held and tapped flags for one update loop. A tap is recorded on a press edge and stays set
/// until the next frame, so a press and release inside one frame still reaches CopyButtonValues.
/// </summary>
private class KeyboardUpdateState {
/// <summary>
/// Two codes at most, because RMenu produces both AltGr and RightAlt.
/// </summary>
private const int MaxKeyCodesPerEvent=0x2;
private static readonly KeyCode[] keyCodeBuffer=new KeyCode[MaxKeyCodesPerEvent];
private readonly UpdateLoopType updateLoop;
private bool[] buttonStates;
private bool[] tapStates;
private uint lastClearFrame;
public KeyboardUpdateState(UpdateLoopType updateLoop) {
this.updateLoop=updateLoop;
buttonStates=new bool[KeyCount];
tapStates=new bool[KeyCount]; }
/// <summary>
/// Key codes that are negative, beyond the lookup array or without a slot are ignored. KeyFirst and
/// SystemKeyDown set the key held and every other state releases it; a tap is set only on a
/// not-held to held change.
/// </summary>
public void ProcessEvent(RawKeyboardEvent a) {
int count=KeyboardInputSource.TranslateKeyCodes(a,keyCodeBuffer);
for(int o=0;o<count;o++) {
int r=(int)keyCodeBuffer[o];
if(r<0) continue;
if(r>=keyCodeToButtonIndex.Length) continue;
int u=keyCodeToButtonIndex[r];
if(u<0) continue;
bool wasPressed=buttonStates[u];
bool t=false;
KeyState state=a.State;
if(state==KeyState.KeyFirst) t=true;
else if(state==KeyState.SystemKeyDown) t=true;
buttonStates[u]=t;
if(wasPressed) continue;
if(!t) continue;
tapStates[u]=true; } }
/// <summary>
/// A key reads as pressed if it is held or was tapped. Taps are cleared after the copy, at most
/// once per absolute frame.
/// </summary>
public void CopyButtonValues(ControllerDataUpdater a) {
bool[] buttonValues=a.buttonValues;
for(int o=0;o<KeyCount;o++)
buttonValues[o]=buttonStates[o]||tapStates[o];
ClearTapStatesIfNewFrame(); }
public void OnUpdate() {
ClearTapStatesIfNewFrame(); }
/// <summary>
/// lastClearFrame makes repeat calls within one frame, from CopyButtonValues and OnUpdate, clear
/// only once.
/// </summary>
private void ClearTapStatesIfNewFrame() {
if(lastClearFrame==ReInput.absFrame) return;
ClearTapStates();
lastClearFrame=ReInput.absFrame; }
public void ClearTapStates() {
Array.Clear(tapStates,0,KeyCount); }
/// <summary>
/// Clears held and tapped flags, unlike ClearTapStates, which leaves held keys alone.
/// </summary>
public void ResetStates() {
Array.Clear(buttonStates,0,KeyCount);
Array.Clear(tapStates,0,KeyCount); } }
/// <summary>
/// Writes the Unity key codes for the event into the buffer and returns how many: 0 for unmapped
/// keys, 2 for RMenu, otherwise 1. OEM keys are resolved only through the active layout's table and
/// return 0 when no table entry exists.
/// </summary>
public static int TranslateKeyCodes(RawKeyboardEvent a,KeyCode[] b) {
Keys o=a.Key;
int r=0;
NativeStatus.KeyboardIdentifier layout=GetKeyboardLayoutIdentifier();
NativeMouseApi.MapVirtualKey((uint)a.Key,NativeStatus.GHufYwWKaLnahUFLkZuxtZlxmot);
if(IsOemKey(o)) {
KeyCode localizedKeyCode;
if(TryGetLocalizedKeyCode(o,layout,out localizedKeyCode)) b[r++]=localizedKeyCode;
return r; }
switch(o) {
case Keys.None: b[r++]=KeyCode.None; break;
case Keys.Back: b[r++]=KeyCode.Backspace; break;
case Keys.Tab: b[r++]=KeyCode.Tab; break;
case Keys.Clear: b[r++]=KeyCode.Clear; break;
// Flag bit 0x2 separates the keypad Enter from the main Return key.
case Keys.Return:
if((short)((short)a.ScanCodeFlags&0x2)==0) b[r++]=KeyCode.Return;
else b[r++]=KeyCode.KeypadEnter;
break;
case Keys.Pause: b[r++]=KeyCode.Pause; break;
case Keys.Capital: b[r++]=KeyCode.CapsLock; break;
case Keys.Escape: b[r++]=KeyCode.Escape; break;
case Keys.Space: b[r++]=KeyCode.Space; break;
case Keys.Prior: b[r++]=KeyCode.PageUp; break;
case Keys.Next: b[r++]=KeyCode.PageDown; break;
case Keys.End: b[r++]=KeyCode.End; break;
case Keys.Home: b[r++]=KeyCode.Home; break;
case Keys.Left: b[r++]=KeyCode.LeftArrow; break;
case Keys.Up: b[r++]=KeyCode.UpArrow; break;
case Keys.Right: b[r++]=KeyCode.RightArrow; break;
case Keys.Down: b[r++]=KeyCode.DownArrow; break;
case Keys.Print: b[r++]=KeyCode.Print; break;
case Keys.Insert: b[r++]=KeyCode.Insert; break;
case Keys.Delete: b[r++]=KeyCode.Delete; break;
case Keys.Help: b[r++]=KeyCode.Help; break;
case Keys.D0: b[r++]=KeyCode.Alpha0; break;
case Keys.D1: b[r++]=KeyCode.Alpha1; break;
case Keys.D2: b[r++]=KeyCode.Alpha2; break;
case Keys.D3: b[r++]=KeyCode.Alpha3; break;
case Keys.D4: b[r++]=KeyCode.Alpha4; break;
case Keys.D5: b[r++]=KeyCode.Alpha5; break;
case Keys.D6: b[r++]=KeyCode.Alpha6; break;
case Keys.D7: b[r++]=KeyCode.Alpha7; break;
case Keys.D8: b[r++]=KeyCode.Alpha8; break;
case Keys.D9: b[r++]=KeyCode.Alpha9; break;
case Keys.A: b[r++]=KeyCode.A; break;
case Keys.B: b[r++]=KeyCode.B; break;
case Keys.C: b[r++]=KeyCode.C; break;
case Keys.D: b[r++]=KeyCode.D; break;
case Keys.E: b[r++]=KeyCode.E; break;
case Keys.F: b[r++]=KeyCode.F; break;
case Keys.G: b[r++]=KeyCode.G; break;
case Keys.H: b[r++]=KeyCode.H; break;
case Keys.I: b[r++]=KeyCode.I; break;
case Keys.J: b[r++]=KeyCode.J; break;
case Keys.K: b[r++]=KeyCode.K; break;
case Keys.L: b[r++]=KeyCode.L; break;
case Keys.M: b[r++]=KeyCode.M; break;
case Keys.N: b[r++]=KeyCode.N; break;
case Keys.O: b[r++]=KeyCode.O; break;
case Keys.P: b[r++]=KeyCode.P; break;
case Keys.Q: b[r++]=KeyCode.Q; break;
case Keys.R: b[r++]=KeyCode.R; break;
case Keys.S: b[r++]=KeyCode.S; break;
case Keys.T: b[r++]=KeyCode.T; break;
case Keys.U: b[r++]=KeyCode.U; break;
case Keys.V: b[r++]=KeyCode.V; break;
case Keys.W: b[r++]=KeyCode.W; break;
case Keys.X: b[r++]=KeyCode.X; break;
case Keys.Y: b[r++]=KeyCode.Y; break;
case Keys.Z: b[r++]=KeyCode.Z; break;
case Keys.LWin: b[r++]=KeyCode.LeftCommand; break;
case Keys.RWin: b[r++]=KeyCode.RightCommand; break;
case Keys.Apps: b[r++]=KeyCode.Menu; break;
case Keys.NumPad0: b[r++]=KeyCode.Keypad0; break;
case Keys.NumPad1: b[r++]=KeyCode.Keypad1; break;
case Keys.NumPad2: b[r++]=KeyCode.Keypad2; break;
case Keys.NumPad3: b[r++]=KeyCode.Keypad3; break;
case Keys.NumPad4: b[r++]=KeyCode.Keypad4; break;
case Keys.NumPad5: b[r++]=KeyCode.Keypad5; break;
case Keys.NumPad6: b[r++]=KeyCode.Keypad6; break;
case Keys.NumPad7: b[r++]=KeyCode.Keypad7; break;
case Keys.NumPad8: b[r++]=KeyCode.Keypad8; break;
case Keys.NumPad9: b[r++]=KeyCode.Keypad9; break;
case Keys.Multiply: b[r++]=KeyCode.KeypadMultiply; break;
case Keys.Add: b[r++]=KeyCode.KeypadPlus; break;
case Keys.Subtract: b[r++]=KeyCode.KeypadMinus; break;
case Keys.Decimal: b[r++]=KeyCode.KeypadPeriod; break;
case Keys.Divide: b[r++]=KeyCode.KeypadDivide; break;
case Keys.F1: b[r++]=KeyCode.F1; break;
case Keys.F2: b[r++]=KeyCode.F2; break;
case Keys.F3: b[r++]=KeyCode.F3; break;
case Keys.F4: b[r++]=KeyCode.F4; break;
case Keys.F5: b[r++]=KeyCode.F5; break;
case Keys.F6: b[r++]=KeyCode.F6; break;
case Keys.F7: b[r++]=KeyCode.F7; break;
case Keys.F8: b[r++]=KeyCode.F8; break;
case Keys.F9: b[r++]=KeyCode.F9; break;
case Keys.F10: b[r++]=KeyCode.F10; break;
case Keys.F11: b[r++]=KeyCode.F11; break;
case Keys.F12: b[r++]=KeyCode.F12; break;
case Keys.F13: b[r++]=KeyCode.F13; break;
case Keys.F14: b[r++]=KeyCode.F14; break;
case Keys.F15: b[r++]=KeyCode.F15; break;
case Keys.NumLock: b[r++]=KeyCode.Numlock; break;
case Keys.Scroll: b[r++]=KeyCode.ScrollLock; break;
case Keys.LShiftKey: b[r++]=KeyCode.LeftShift; break;
case Keys.RShiftKey: b[r++]=KeyCode.RightShift; break;
case Keys.LControlKey: b[r++]=KeyCode.LeftControl; break;
case Keys.RControlKey: b[r++]=KeyCode.RightControl; break;
case Keys.LMenu: b[r++]=KeyCode.LeftAlt; break;
case Keys.RMenu:
b[r++]=KeyCode.AltGr;
b[r++]=KeyCode.RightAlt;
break; }
return r; }
/// <summary>
/// The layout identifier is re-read only when the layout handle changes. The name is read as a
/// UTF-16 string, parsed as hex and kept only if it is a known KeyboardIdentifier value; for
/// example "00000409" parses to 1033. Anything else falls back to United_States_English.
/// </summary>
private static unsafe NativeStatus.KeyboardIdentifier GetKeyboardLayoutIdentifier() {
var keyboardLayout=NativeMouseApi.GetKeyboardLayout(0);
if(keyboardLayout==lastKeyboardLayout)
return lastKeyboardIdentifier;
var identifier=NativeStatus.KeyboardIdentifier.United_States_English;
const int bufferSize=128;
byte* buffer=stackalloc byte[bufferSize];
NativeMouseApi.GetKeyboardLayoutName((IntPtr)buffer);
string layoutName=Marshal.PtrToStringUni((IntPtr)buffer);
int layoutId;
if(int.TryParse(layoutName,NumberStyles.HexNumber|NumberStyles.AllowLeadingWhite|NumberStyles.AllowTrailingWhite,CultureInfo.InvariantCulture,out layoutId)) {
var index=ArrayTools.IndexOf(keyboardIdentifierValues,layoutId);
if(index>=0) identifier=(NativeStatus.KeyboardIdentifier)keyboardIdentifierValues[index]; }
lastKeyboardLayout=keyboardLayout;
lastKeyboardIdentifier=identifier;
return identifier; }
private static IntPtr lastKeyboardLayout;
private static NativeStatus.KeyboardIdentifier lastKeyboardIdentifier;
private static readonly int[] keyboardIdentifierValues=null;
/// <summary>
/// Looks in the layout's table, or table 1033 when the layout has none. On a miss for another
/// layout it retries table 1033, so a key absent from layout 1031's table, such as 222, still
/// resolves to Quote.
/// </summary>
private static bool TryGetLocalizedKeyCode(Keys a,NativeStatus.KeyboardIdentifier b,out KeyCode o) {
o=KeyCode.None;
Dictionary<int,KeyCode> r;
if(!localizedKeyCodes.TryGetValue((int)b,out r))
r=localizedKeyCodes[1033];
bool s=r.TryGetValue((int)a,out o);
if(!s&&b!=NativeStatus.KeyboardIdentifier.United_States_English) {
r=localizedKeyCodes[1033];
s=r.TryGetValue((int)a,out o); }
return s; }
private static Dictionary<int,Dictionary<int,KeyCode>> localizedKeyCodes;
private static readonly int[] oemKeys=null;
private static bool IsOemKey(Keys a) {
return ArrayTools.Contains(oemKeys,(int)a); }
/// <summary>
/// Unsubscribes from ReInput events; the disposed flag makes repeat calls, or a later finalizer
/// run, do nothing.
/// </summary>
public void Dispose() {
Dispose5(true);
GC.SuppressFinalize(this); }
~KeyboardInputSource() { Dispose5(false); }
protected virtual void Dispose5(bool a) {
if(disposed) return;
ReInput.ApplicationFocusChangedEvent-=OnApplicationFocusChanged;
ReInput.EditorPauseChangedEvent-=OnEditorPauseChanged;
ReInput.UpdateEndedEvent-=OnUpdateEnded;
ReInput.TimeScalePauseChangedEvent-=OnTimeScalePauseChanged;
disposed=true; }
private bool disposed;
}
