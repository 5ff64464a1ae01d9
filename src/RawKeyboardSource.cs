/*
 * Turns raw keyboard events into per-update-loop button states for a unified keyboard controller,
 * and supplies key labels taken from the operating system. Events enter through
 * HandleRealKeyEvent, or as fabricated events from SyncKeyStates, and pass through ProcessEvent.
 * ProcessEvent splits generic Shift, Control and Alt codes into left or right keys, records the
 * virtual-key state, and hands the event to each UpdateLoopState. Each UpdateLoopState translates
 * the event to KeyboardKeyCode values, either by scan code or by virtual key plus keyboard layout.
 * UpdateInputData copies the current loop's values out, and ReInput events clear or end frames on
 * focus, pause and update changes. The static constructor builds the scan-code tables that both
 * translation and ApplyKeyNames read, and keyboardStateLock guards the mutable key state these
 * paths share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Data.Mapping;
using Rewired.Interfaces;
using Rewired.Libraries.SharpDX.RawInput;
using Rewired.Libraries.SharpDX.Windows.Forms;
using Rewired.Platforms.Windows.RawInput;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

#pragma warning disable 0649

internal class RawKeyboardSource : IUnifiedKeyboardSource, IGetSetEnabled, IDisposable {

    /// <summary>
    /// Number of keyboard buttons exposed. It sizes the hardware map and each UpdateLoopState's
    /// arrays, so it has to cover every index keyCodeToButtonIndex can return.
    /// </summary>
    private const int keyboardKeyCount = 132;
    /// <summary>
    /// Size of a virtual-key table. keyState, the GetKeyboardState buffer and the ToUnicode state
    /// buffer are all indexed by virtual-key values 0 to 255.
    /// </summary>
    private const int keyDataLength = 256;
    /// <summary>
    /// ProcessEvent drops any event whose virtual-key code equals this value.
    /// </summary>
    private const int invalidVirtualKey = 255;

    /// <summary>
    /// Maps a KeyboardKeyCode value to its button index, which is its position in
    /// Consts._keyboardKeyValues, or to -1 for values with no button. Built in the static
    /// constructor.
    /// </summary>
    private static readonly int[] keyCodeToButtonIndex;
    private static readonly int maxKeyCodeValue;
    /// <summary>
    /// Keyboard layout handle seen by the last GetCurrentKeyboardLayout lookup. When the same
    /// handle comes back, CurrentLayout is reused without parsing the layout name again.
    /// </summary>
    private static IntPtr lastKeyboardLayoutHandle;

    /// <summary>
    /// Layout used by virtual-key translation. Shared by every instance and updated as a side
    /// effect of GetCurrentKeyboardLayout.
    /// </summary>
    public static KeyboardLayout CurrentLayout = KeyboardLayout.US;

    /// <summary>
    /// All defined KeyboardLayout values, searched when a parsed layout id is resolved.
    /// </summary>
    private static readonly int[] _keyboardLayoutValues = (int[])Enum.GetValues(typeof(KeyboardLayout));

    /// <summary>
    /// Shared output buffer for GetKeyNameTextW and ToUnicode. Every caller copies the characters
    /// into a new string before returning, because the next call overwrites them.
    /// </summary>
    private static readonly char[] rawInputKeyCharBuffer = new char[128];

    /// <summary>
    /// Reverse lookup built from _scancodeInfo. It is keyed by ComposeScancodeTableKey, and each
    /// list holds every key code whose entry uses that scan code with those extension flags.
    /// </summary>
    private static readonly IndexedDictionary<int, List<KeyCodeMapping>> _keyCodesByScancode;

    /// <summary>
    /// Scan-code data per key code; the table key is cast to KeyboardKeyCode. Entries whose
    /// ScanCode is -1 have no scan code and are labelled from the Consts names instead.
    /// </summary>
    private static readonly IndexedDictionary<int, ScanCodeEntryBase> _scancodeInfo;

    private static readonly IndexedDictionary<int, LayoutInfo> _layoutInfo;

    /// <summary>
    /// Scan codes that are labelled by the character the key types (GetCharacterKeyName), not by
    /// GetKeyNameTextW.
    /// </summary>
    private static readonly int[] _useNonExtendedVKeyValues = new int[] { 30, 48, 46, 32, 18, 33, 34, 35, 23, 36, 37, 38, 50, 49, 24, 25, 16, 19, 31, 20, 22, 47, 17, 45, 21, 44 };

    // table of virtual keys to keyboard key codes per keyboard layout
    private static Dictionary<int, Dictionary<int, KeyboardKeyCode>> _layoutKeyRemaps = new Dictionary<int, Dictionary<int, KeyboardKeyCode>>() {
        { 1033, // US keyboard
            new Dictionary<int, KeyboardKeyCode>() {
                { (int)Keys.OemQuotes, KeyboardKeyCode.Quote },
                { (int)Keys.Oemcomma, KeyboardKeyCode.Comma },
                { (int)Keys.OemMinus, KeyboardKeyCode.Minus },
                { (int)Keys.OemPeriod, KeyboardKeyCode.Period },
                { (int)Keys.OemQuestion, KeyboardKeyCode.Slash },
                { (int)Keys.OemSemicolon, KeyboardKeyCode.Semicolon },
                { (int)Keys.Oemplus, KeyboardKeyCode.Equals },
                { (int)Keys.OemOpenBrackets, KeyboardKeyCode.LeftBracket },
                { (int)Keys.OemPipe, KeyboardKeyCode.Backslash },
                { (int)Keys.OemCloseBrackets, KeyboardKeyCode.RightBracket },
                { (int)Keys.Oemtilde, KeyboardKeyCode.BackQuote },
                { (int)Keys.Oem8, KeyboardKeyCode.BackQuote },
            }
        },
        { 2057, // UK keyboard
            new Dictionary<int, KeyboardKeyCode>() {
                { (int)Keys.Oem8, KeyboardKeyCode.BackQuote },
                { (int)Keys.Oemtilde, KeyboardKeyCode.Quote },
            }
        },
        { 1106, // Welsh keyboard
            new Dictionary<int, KeyboardKeyCode>() {
                { (int)Keys.Oem8, KeyboardKeyCode.BackQuote },
                { (int)Keys.Oemtilde, KeyboardKeyCode.Quote },
            }
        },
        { 1031, // German keyboard
            new Dictionary<int, KeyboardKeyCode>() {
                { (int)Keys.OemOpenBrackets, KeyboardKeyCode.Backslash },
                { (int)Keys.OemCloseBrackets, KeyboardKeyCode.BackQuote },
            }
        },
    };

    /// <summary>
    /// Virtual keys that TranslateVirtualKeyToCodes resolves only through _layoutKeyRemaps. Only
    /// membership is tested, so repeated values make no difference. A listed key that is found
    /// neither in the active layout's map nor in the US map yields no key code at all.
    /// </summary>
    private static readonly int[] _vkeysToRemapOnLayouts = new int[] {
        186, // semicolon
        191, // forward slash
        192, // ~
        219, // [
        220, // backslash
        221, // ]
        222, // '
        223,
        226, // <
        226,
        254,
        221, 188, 189, 219, 190, 220, 187, 191, 222, 186, 192
    };

    /// <summary>
    /// One UpdateLoopState per configured update loop; UpdateInputData reads the Current one.
    /// </summary>
    private UpdateLoopDataSet<UpdateLoopState> updateLoopStates;
    /// <summary>
    /// Created lazily by the hardwareMap getter.
    /// </summary>
    private HardwareControllerMap_Game hardwareControllerMap;
    /// <summary>
    /// Cached result of ReInput.IsInputAllowed; ProcessEvent ignores every event while it is false.
    /// Refreshed on focus, pause, time-scale pause and update-loop changes.
    /// </summary>
    private bool isInputAllowed;
    /// <summary>
    /// Last keyboard driver count. UpdateHardwareTypeCount compares against it to detect removals.
    /// </summary>
    private int hardwareKeyboardCount;
    private bool _enabled;
    /// <summary>
    /// Selects scan-code translation (TranslateScanCodeToCodes) instead of virtual-key translation.
    /// It also makes modifier labels come from the left-hand scan codes.
    /// </summary>
    private readonly bool useScanCodes;
    /// <summary>
    /// When false, ApplyKeyNames passes null names. OnUpdateLoopChanged toggles it to follow
    /// ReInput.configuration.showSystemKeyLabels.
    /// </summary>
    private bool useSystemKeyLabels;
    private RawInputUnifiedKeyboardExtension extension;
    private bool _disposed;

    /// <summary>
    /// Guards keyState and the loop states across event, update and query calls. C# locks are
    /// re-entrant, so ProcessEvent's lock nested inside OnUpdateLoopChanged's lock on the same
    /// thread does not block.
    /// </summary>
    private readonly object keyboardStateLock = new object();
    /// <summary>
    /// Last known down state per virtual key. SyncKeyStates uses it to emit events only for keys
    /// whose system state differs.
    /// </summary>
    private bool[] keyState = new bool[keyDataLength];
    private readonly RawKeyboardEvent recentData = new RawKeyboardEvent(); // reused to avoid garbage when simulating key events

    /// <summary>
    /// Builds the static tables once: scan-code data per key code, the key-code-to-button index,
    /// and the reverse scan-code lookup. The reverse lookup has to run after _scancodeInfo is
    /// assigned, because it iterates that table.
    /// </summary>
    static RawKeyboardSource() {
        var table = new IndexedDictionary<int, ScanCodeEntryBase>();
        // Each entry is (raw code, scan code, flags, slot index) and is keyed by the
        // KeyboardKeyCode value it describes.
        table.Add(97, new SingleScanCodeEntry(31, 30, ScanCodeFlags.Make, 4));
        table.Add(98, new SingleScanCodeEntry(50, 48, ScanCodeFlags.Make, 5));
        table.Add(99, new SingleScanCodeEntry(48, 46, ScanCodeFlags.Make, 6));
        table.Add(100, new SingleScanCodeEntry(33, 32, ScanCodeFlags.Make, 7));
        table.Add(101, new SingleScanCodeEntry(19, 18, ScanCodeFlags.Make, 8));
        table.Add(102, new SingleScanCodeEntry(34, 33, ScanCodeFlags.Make, 9));
        table.Add(103, new SingleScanCodeEntry(35, 34, ScanCodeFlags.Make, 10));
        table.Add(104, new SingleScanCodeEntry(36, 35, ScanCodeFlags.Make, 11));
        table.Add(105, new SingleScanCodeEntry(24, 23, ScanCodeFlags.Make, 12));
        table.Add(106, new SingleScanCodeEntry(37, 36, ScanCodeFlags.Make, 13));
        table.Add(107, new SingleScanCodeEntry(38, 37, ScanCodeFlags.Make, 14));
        table.Add(108, new SingleScanCodeEntry(39, 38, ScanCodeFlags.Make, 15));
        table.Add(109, new SingleScanCodeEntry(52, 50, ScanCodeFlags.Make, 16));
        table.Add(110, new SingleScanCodeEntry(51, 49, ScanCodeFlags.Make, 17));
        table.Add(111, new SingleScanCodeEntry(25, 24, ScanCodeFlags.Make, 18));
        table.Add(112, new SingleScanCodeEntry(26, 25, ScanCodeFlags.Make, 19));
        table.Add(113, new SingleScanCodeEntry(17, 16, ScanCodeFlags.Make, 20));
        table.Add(114, new SingleScanCodeEntry(20, 19, ScanCodeFlags.Make, 21));
        table.Add(115, new SingleScanCodeEntry(32, 31, ScanCodeFlags.Make, 22));
        table.Add(116, new SingleScanCodeEntry(21, 20, ScanCodeFlags.Make, 23));
        table.Add(117, new SingleScanCodeEntry(23, 22, ScanCodeFlags.Make, 24));
        table.Add(118, new SingleScanCodeEntry(49, 47, ScanCodeFlags.Make, 25));
        table.Add(119, new SingleScanCodeEntry(18, 17, ScanCodeFlags.Make, 26));
        table.Add(120, new SingleScanCodeEntry(47, 45, ScanCodeFlags.Make, 27));
        table.Add(121, new SingleScanCodeEntry(22, 21, ScanCodeFlags.Make, 28));
        table.Add(122, new SingleScanCodeEntry(46, 44, ScanCodeFlags.Make, 29));
        table.Add(48, new SingleScanCodeEntry(11, 11, ScanCodeFlags.Make, 39));
        table.Add(49, new SingleScanCodeEntry(2, 2, ScanCodeFlags.Make, 30));
        table.Add(50, new SingleScanCodeEntry(3, 3, ScanCodeFlags.Make, 31));
        table.Add(51, new SingleScanCodeEntry(4, 4, ScanCodeFlags.Make, 32));
        table.Add(52, new SingleScanCodeEntry(5, 5, ScanCodeFlags.Make, 33));
        table.Add(53, new SingleScanCodeEntry(6, 6, ScanCodeFlags.Make, 34));
        table.Add(54, new SingleScanCodeEntry(7, 7, ScanCodeFlags.Make, 35));
        table.Add(55, new SingleScanCodeEntry(8, 8, ScanCodeFlags.Make, 36));
        table.Add(56, new SingleScanCodeEntry(9, 9, ScanCodeFlags.Make, 37));
        table.Add(57, new SingleScanCodeEntry(10, 10, ScanCodeFlags.Make, 38));
        table.Add(256, new SingleScanCodeEntry(99, 82, ScanCodeFlags.Make, 98));
        table.Add(257, new SingleScanCodeEntry(93, 79, ScanCodeFlags.Make, 89));
        table.Add(258, new SingleScanCodeEntry(98, 80, ScanCodeFlags.Make, 90));
        table.Add(259, new SingleScanCodeEntry(103, 81, ScanCodeFlags.Make, 91));
        table.Add(260, new SingleScanCodeEntry(92, 75, ScanCodeFlags.Make, 92));
        table.Add(261, new SingleScanCodeEntry(97, 76, ScanCodeFlags.Make, 93));
        table.Add(262, new SingleScanCodeEntry(102, 77, ScanCodeFlags.Make, 94));
        table.Add(263, new SingleScanCodeEntry(91, 71, ScanCodeFlags.Make, 95));
        table.Add(264, new SingleScanCodeEntry(96, 72, ScanCodeFlags.Make, 96));
        table.Add(265, new SingleScanCodeEntry(101, 73, ScanCodeFlags.Make, 97));
        table.Add(266, new SingleScanCodeEntry(104, 83, ScanCodeFlags.Make, 99));
        table.Add(267, new SingleScanCodeEntry(95, 53, ScanCodeFlags.E0, 84));
        table.Add(268, new SingleScanCodeEntry(100, 55, ScanCodeFlags.Make, 85));
        table.Add(269, new SingleScanCodeEntry(105, 74, ScanCodeFlags.Make, 86));
        table.Add(270, new SingleScanCodeEntry(106, 78, ScanCodeFlags.Make, 87));
        table.Add(271, new SingleScanCodeEntry(108, 28, ScanCodeFlags.E0, 88));
        table.Add(272, new SingleScanCodeEntry(-1, -1, ScanCodeFlags.Make, 103));
        table.Add(8, new SingleScanCodeEntry(15, 14, ScanCodeFlags.Make, 42));
        table.Add(9, new SingleScanCodeEntry(16, 15, ScanCodeFlags.Make, 43));
        table.Add(12, new SingleScanCodeEntry(-1, -1, ScanCodeFlags.Make, 156));
        table.Add(13, new SingleScanCodeEntry(43, 28, ScanCodeFlags.Make, 40));
        // One key with two scan sequences. The reverse lookup below adds both sequences, so either
        // one maps back to this key code, while labels use only the first.
        table.Add(19, new MultiScanCodeEntry(new SingleScanCodeEntry[] {
            new SingleScanCodeEntry(126, 29, ScanCodeFlags.E1, 72),
            new SingleScanCodeEntry(-1, 70, ScanCodeFlags.E0, 155)
        }));
        table.Add(27, new SingleScanCodeEntry(110, 1, ScanCodeFlags.Make, 41));
        table.Add(32, new SingleScanCodeEntry(61, 57, ScanCodeFlags.Make, 44));
        table.Add(35, new SingleScanCodeEntry(-1, -1, ScanCodeFlags.Make, 50));
        table.Add(39, new SingleScanCodeEntry(41, 40, ScanCodeFlags.Make, 52));
        table.Add(44, new SingleScanCodeEntry(53, 51, ScanCodeFlags.Make, 54));
        table.Add(45, new SingleScanCodeEntry(12, 12, ScanCodeFlags.Make, 45));
        table.Add(46, new SingleScanCodeEntry(54, 52, ScanCodeFlags.Make, 55));
        table.Add(47, new SingleScanCodeEntry(55, 53, ScanCodeFlags.Make, 56));
        table.Add(59, new SingleScanCodeEntry(40, 39, ScanCodeFlags.Make, 51));
        table.Add(61, new SingleScanCodeEntry(13, 13, ScanCodeFlags.Make, 46));
        table.Add(91, new SingleScanCodeEntry(27, 26, ScanCodeFlags.Make, 48));
        table.Add(92, new SingleScanCodeEntry(29, 43, ScanCodeFlags.Make, 49));
        table.Add(93, new SingleScanCodeEntry(28, 27, ScanCodeFlags.Make, 47));
        table.Add(96, new SingleScanCodeEntry(1, 41, ScanCodeFlags.Make, 53));
        table.Add(127, new SingleScanCodeEntry(76, 83, ScanCodeFlags.E0, 76));
        table.Add(273, new SingleScanCodeEntry(83, 72, ScanCodeFlags.E0, 82));
        table.Add(274, new SingleScanCodeEntry(84, 80, ScanCodeFlags.E0, 81));
        table.Add(275, new SingleScanCodeEntry(89, 77, ScanCodeFlags.E0, 79));
        table.Add(276, new SingleScanCodeEntry(79, 75, ScanCodeFlags.E0, 80));
        table.Add(277, new SingleScanCodeEntry(75, 82, ScanCodeFlags.E0, 73));
        table.Add(278, new SingleScanCodeEntry(80, 71, ScanCodeFlags.E0, 74));
        table.Add(279, new SingleScanCodeEntry(81, 79, ScanCodeFlags.E0, 77));
        table.Add(280, new SingleScanCodeEntry(85, 73, ScanCodeFlags.E0, 75));
        table.Add(281, new SingleScanCodeEntry(86, 81, ScanCodeFlags.E0, 78));
        table.Add(282, new SingleScanCodeEntry(112, 59, ScanCodeFlags.Make, 58));
        table.Add(283, new SingleScanCodeEntry(113, 60, ScanCodeFlags.Make, 59));
        table.Add(284, new SingleScanCodeEntry(114, 61, ScanCodeFlags.Make, 60));
        table.Add(285, new SingleScanCodeEntry(115, 62, ScanCodeFlags.Make, 61));
        table.Add(286, new SingleScanCodeEntry(116, 63, ScanCodeFlags.Make, 62));
        table.Add(287, new SingleScanCodeEntry(117, 64, ScanCodeFlags.Make, 63));
        table.Add(288, new SingleScanCodeEntry(118, 65, ScanCodeFlags.Make, 64));
        table.Add(289, new SingleScanCodeEntry(119, 66, ScanCodeFlags.Make, 65));
        table.Add(290, new SingleScanCodeEntry(120, 67, ScanCodeFlags.Make, 66));
        table.Add(291, new SingleScanCodeEntry(121, 68, ScanCodeFlags.Make, 67));
        table.Add(292, new SingleScanCodeEntry(122, 87, ScanCodeFlags.Make, 68));
        table.Add(293, new SingleScanCodeEntry(123, 88, ScanCodeFlags.Make, 69));
        table.Add(294, new SingleScanCodeEntry(-1, -1, ScanCodeFlags.Make, 104));
        table.Add(295, new SingleScanCodeEntry(-1, -1, ScanCodeFlags.Make, 105));
        table.Add(296, new SingleScanCodeEntry(-1, -1, ScanCodeFlags.Make, 106));
        table.Add(300, new SingleScanCodeEntry(90, 69, ScanCodeFlags.Make, 83));
        table.Add(301, new SingleScanCodeEntry(30, 58, ScanCodeFlags.Make, 57));
        table.Add(302, new SingleScanCodeEntry(125, 70, ScanCodeFlags.Make, 71));
        table.Add(303, new SingleScanCodeEntry(57, 54, ScanCodeFlags.Make, 229));
        table.Add(304, new SingleScanCodeEntry(44, 42, ScanCodeFlags.Make, 225));
        table.Add(305, new SingleScanCodeEntry(64, 29, ScanCodeFlags.E0, 228));
        table.Add(306, new SingleScanCodeEntry(58, 29, ScanCodeFlags.Make, 224));
        table.Add(307, new SingleScanCodeEntry(62, 56, ScanCodeFlags.E0, 230));
        table.Add(308, new SingleScanCodeEntry(60, 56, ScanCodeFlags.Make, 226));
        table.Add(311, new SingleScanCodeEntry(-1, 91, ScanCodeFlags.E0, 227));
        table.Add(312, new SingleScanCodeEntry(-1, 92, ScanCodeFlags.E0, 231));
        table.Add(313, new SingleScanCodeEntry(62, 56, ScanCodeFlags.E0, 230));
        table.Add(315, new SingleScanCodeEntry(-1, -1, ScanCodeFlags.Make, 117));
        table.Add(316, new SingleScanCodeEntry(124, 55, ScanCodeFlags.E0, 70));
        table.Add(317, new SingleScanCodeEntry(-1, -1, ScanCodeFlags.Make, 154));
        table.Add(319, new SingleScanCodeEntry(129, 93, ScanCodeFlags.E0, 118));
        _scancodeInfo = table;

        var layouts = new IndexedDictionary<int, LayoutInfo>();
        layouts.Add(3, new LayoutInfo());
        layouts.Add(2, new LayoutInfo());
        layouts.Add(1, new LayoutInfo());
        layouts.Add(4, new LayoutInfo());
        _layoutInfo = layouts;

        // Build lookup of KeyboardKeyCode value to button index
        int[] keyValues = Consts._keyboardKeyValues;
        // Finds the largest key code value, so that the index table can be addressed directly by
        // value.
        int keyValueCount = keyValues.Length;
        for(int i = 0; i < keyValueCount; i++) {
            if(keyValues[i] > maxKeyCodeValue) maxKeyCodeValue = keyValues[i];
        }
        // Example: for values {5, 9, 2} the array gets 10 slots, with [5]=0, [9]=1, [2]=2 and -1
        // everywhere else. If a value repeats, the later index wins.
        keyCodeToButtonIndex = new int[maxKeyCodeValue + 1];
        ArrayTools.Fill<int>(keyCodeToButtonIndex, -1);
        for(int i = 0; i < keyValueCount; i++) {
            keyCodeToButtonIndex[keyValues[i]] = i;
        }

        // Build lookup of scancodes to key codes
        _keyCodesByScancode = new IndexedDictionary<int, List<KeyCodeMapping>>();
        // The outer loop walks key codes and the inner loop walks each scan sequence of that key,
        // so a MultiScanCodeEntry contributes one mapping per sequence.
        for(int i = 0; i < _scancodeInfo.Count; i++) {
            for(int j = 0; j < _scancodeInfo[i].Count; j++) {
                // Codes that differ only by E0 or E1 land in different lists: scan code 28 gives
                // key 28 when plain and 284 with E0. Entries with the same code and flags share
                // one list; for example, the two entries with 56 and E0 both land under 312.
                int key = ComposeScancodeTableKey(_scancodeInfo[i][j].ScanCode, _scancodeInfo[i][j].ScanFlags);
                List<KeyCodeMapping> list;
                if(!_keyCodesByScancode.TryGetValue(key, out list)) {
                    list = new List<KeyCodeMapping>();
                    _keyCodesByScancode.Add(key, list);
                }
                // The mapping stores the whole entry, not only the sub-entry that matched.
                list.Add(new KeyCodeMapping((KeyboardKeyCode)_scancodeInfo.GetKeyAt(i), _scancodeInfo[i]));
            }
        }
    }

    /// <summary>
    /// Reads the static layout, which every instance shares.
    /// </summary>
    public KeyboardLayout CurrentKeyboardLayout { get { return RawKeyboardSource.CurrentLayout; } }

    /// <summary>
    /// Sets up the loop states, input permission, extension and event subscriptions. Key names are
    /// not applied here, only by RefreshKeyNames, or by OnUpdateLoopChanged when it sees a label or
    /// layout change.
    /// </summary>
    public RawKeyboardSource(Rewired.Config.UpdateLoopSetting updateLoopSetting, bool useScanCodes, bool useSystemKeyLabels) {
        this.useScanCodes = useScanCodes;
        this.useSystemKeyLabels = useSystemKeyLabels;

        // Records the starting keyboard count, so a later OnKeyboardCountChanged has a baseline to
        // compare against.
        this.UpdateHardwareTypeCount();
        this.updateLoopStates = new UpdateLoopDataSet<UpdateLoopState>(updateLoopSetting);
        using(TempListPool.TList<UpdateLoopType> tList = TempListPool.GetTList<UpdateLoopType>(3)) {
            List<UpdateLoopType> updateLoops = tList.list;
            // Expands the setting flags into individual loops, and the loop states are filled in
            // that order.
            EnumConverter.ToUpdateLoopTypes(updateLoopSetting, updateLoops);
            for(int i = 0; i < updateLoops.Count; i++) {
                this.updateLoopStates[i] = new UpdateLoopState(updateLoops[i]);
            }
        }

        // Read before any event arrives, since ProcessEvent checks only this cached flag.
        this.isInputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        this.extension = new RawInputUnifiedKeyboardExtension(this);

        this.enabled = true;

        // These handlers are removed again in ReleaseResources, which runs from Dispose or from
        // the finalizer.
        ReInput.ApplicationFocusChangedEvent += this.OnApplicationFocusChanged;
        ReInput.ApplicationPauseChangedEvent += this.OnApplicationPauseChanged;
        ReInput.EditorPauseChangedEvent += this.OnEditorPausedChanged;
        ReInput.UpdateEndedEvent += this.OnUpdateEnded;
        ReInput.TimeScalePauseChangedEvent += this.OnTimeScalePauseChanged;
    }

    /// <summary>
    /// Re-labels every key from the current layout and settings.
    /// </summary>
    public void RefreshKeyNames() {
        this.UpdateKeyMapping();
    }

    /// <summary>
    /// Besides switching the active loop, rechecks input permission, the label setting and the
    /// keyboard layout, and re-applies names when either of the last two changed. It then resyncs
    /// with GetKeyboardState so that keyState and the loop states match the system.
    /// </summary>
    public void OnUpdateLoopChanged(UpdateLoopType value) {
        // Handle an update loop set during runtime
        this.updateLoopStates.SetUpdateLoop(value);
        this.isInputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        lock(this.keyboardStateLock) {
            bool changed = false;
            // Flipping is the same as assigning here, because the two values are known to differ.
            if(this.useSystemKeyLabels != ReInput.configuration.showSystemKeyLabels) {
                this.useSystemKeyLabels = !this.useSystemKeyLabels;
                changed = true;
            }
            var kbLayout = RawKeyboardSource.CurrentLayout;
            // Also updates the static CurrentLayout, which is why the old value is read into
            // kbLayout first; otherwise the comparison would always see equal values.
            var newKbLayout = RawKeyboardSource.GetCurrentKeyboardLayout();
            if(kbLayout != newKbLayout) changed = true;
            if(changed) this.UpdateKeyMapping();
            // Runs while the lock is held; its ProcessEvent calls re-enter the same lock.
            this.SyncKeyStates();
        }
    }

    /// <summary>
    /// Compares the system keyboard state with keyState and sends a fake KeyUp or KeyFirst event,
    /// reusing recentData, for each virtual key whose state differs. Any exception ends the pass
    /// silently, and the keys after it are left unsynced.
    /// </summary>
    private unsafe void SyncKeyStates() {
        try {
            byte* state = stackalloc byte[keyDataLength];
            // When GetKeyboardState returns false, nothing is changed.
            if(NativeMethods.GetKeyboardState((IntPtr)state)) {
                Keys vk;
                int vkInt;
                uint sc;
                ScanCodeKey scancode;
                for(int i = 0; i < keyDataLength; i++) {
                    vkInt = i;
                    vk = (Keys)i;
                    // Mouse buttons and generic modifiers are skipped, so only side-specific
                    // modifier codes are synced and ProcessEvent's generic split path is never
                    // taken from here.
                    switch(vk) {
                        case Keys.LButton:
                        case Keys.RButton:
                        case Keys.MButton:
                        case Keys.XButton1:
                        case Keys.XButton2:
                        case Keys.ShiftKey:
                        case Keys.ControlKey:
                        case Keys.Menu:
                        case Keys.Shift:
                        case Keys.Control:
                            continue;
                        default:
                            break;
                    }
                    // Virtual keys with no scan-code mapping return 0 and are skipped.
                    sc = NativeMethods.MapVirtualKeyW((uint)i, MessageParentHandles.MapVirtualKeyToScancodeEx);
                    if(sc == 0) continue;
                    // Splits the combined code, e.g. 0xE01D decodes to scan code 29 with Make and
                    // E0.
                    scancode = ScanCodeKey.FromCombinedCode(sc);
                    // A clear high bit (0x80) in the GetKeyboardState byte means the system sees
                    // the key as up.
                    if((state[vkInt] & 0x80) == 0) {
                        if(!keyState[vkInt]) continue;
                        this.recentData.AssignNextEventId();
                        this.recentData.Timestamp = ReInput.realTime;
                        this.recentData.Device = IntPtr.Zero;
                        this.recentData.KeyCode = vk;
                        this.recentData.MakeCode = scancode.VirtualKey;
                        // The flags carry only E0 and E1 from the mapping, plus Break, so the
                        // scan-code path treats the event as a release of the same extended or
                        // plain key.
                        this.recentData.ScanFlags = ScanCodeFlags.Break | KeepExtendedFlags(scancode.ScanCodeFlagsValue);
                        this.recentData.State = KeyState.KeyUp;
                        this.recentData.ExtraInformation = 0;
                        ProcessEvent(this.recentData, KeyEventType.Fake);
                    } else {
                        if(keyState[vkInt]) continue;
                        this.recentData.AssignNextEventId();
                        this.recentData.Timestamp = ReInput.realTime;
                        this.recentData.Device = IntPtr.Zero;
                        this.recentData.KeyCode = vk;
                        this.recentData.MakeCode = scancode.VirtualKey;
                        this.recentData.ScanFlags = ScanCodeFlags.Make | KeepExtendedFlags(scancode.ScanCodeFlagsValue);
                        this.recentData.State = KeyState.KeyFirst;
                        this.recentData.ExtraInformation = 0;
                        ProcessEvent(this.recentData, KeyEventType.Fake);
                    }
                }
            }
        } catch {
            // suppress all errors
        }
    }

    /// <summary>
    /// Entry point for events delivered from outside this class; they are handled as Real.
    /// </summary>
    public void HandleRealKeyEvent(RawKeyboardEvent data) {
        this.ProcessEvent(data, KeyEventType.Real);
    }

    /// <summary>
    /// Applies one event. It drops the event when input is blocked or the code is invalid, resolves
    /// generic modifiers, and stores the virtual-key state. Unless the type is FakeVKeyOnly, it
    /// then forwards the event to every loop state. The data object is modified in place, so
    /// callers see the rewritten KeyCode.
    /// </summary>
    private void ProcessEvent(RawKeyboardEvent data, KeyEventType eventType) {
        if(!this.isInputAllowed) return;
        if((int)data.KeyCode == invalidVirtualKey) return;
        int ki;
        bool vkOnly = eventType == KeyEventType.FakeVKeyOnly;

        // Handle conversion of generic modifier keys to left/right modifier keys
        Keys key_left, key_right;
        if(IsModifierKey(data.KeyCode) && ConvertGenericModifierKey(data.KeyCode, out key_left, out key_right)) {
            // This is a generic Shift/Control/Alt key
            // Some keyboards, not all, will send the generic key. Need to try to determine which key is actually being pressed/released.
            Keys current_key = new ScanCodeKey(data.MakeCode, data.ScanFlags).ToKeys();
            if(current_key == key_left || current_key == key_right) { // If it's a left/right key, we can just use that one
                data.KeyCode = current_key;
            } else { // rely on the system key state
                Keys key1, key2;
                // Compares the physical and message-queue state of both sides. For a Shift press
                // where only the left side is newly down, key1 is LShiftKey and key2 is None.
                if(DetermineModifierKeyState(data.State, key_left, key_right, out key1, out key2)) {
                    // With scan codes the split events only update keyState, because the original
                    // event still reaches the loop states below by scan code. Without scan codes
                    // they are processed fully as Fake.
                    var t = this.useScanCodes ? KeyEventType.FakeVKeyOnly : KeyEventType.Fake;
                    if(key1 != Keys.None) {
                        data.KeyCode = key1;
                        this.ProcessEvent(data, t);
                    }
                    if(key2 != Keys.None) {
                        data.KeyCode = key2;
                        this.ProcessEvent(data, t);
                    }
                    // Without scan codes, returns after the split events so the generic key itself
                    // never reaches keyState or the loop states. With scan codes, the event goes on
                    // to the loop states through its scan code. When DetermineModifierKeyState finds
                    // no change, the generic code falls through unchanged.
                    if(!this.useScanCodes) return;
                }
            }
        }
        // Codes outside 0 to 255 skip both the state table and the loop states.
        ki = (int)data.KeyCode;
        if(ki >= 0 && ki < this.keyState.Length) {
            lock(this.keyboardStateLock) {
                KeyState state = data.State;
                // KeyFirst and SystemKeyDown count as down; every other state, KeyLast included,
                // counts as up here.
                if(state == KeyState.KeyFirst || state == KeyState.SystemKeyDown) {
                    this.keyState[ki] = true;
                } else {
                    this.keyState[ki] = false;
                }
                if(vkOnly) return;
                // Each loop state translates the event on its own, so one event sets the same
                // buttons in every loop.
                for(int count = this.updateLoopStates.Count, i = 0; i < count; i++) {
                    this.updateLoopStates[i].ProcessKeyEvent(this.useScanCodes, data.KeyCode, data.MakeCode, data.ScanFlags, data.State, CurrentLayout);
                }
            }
        }
    }

    /// <summary>
    /// Clears held and pressed values in every loop, whatever the value.
    /// </summary>
    public void OnScaleChanged(bool value) {
        this.ClearAllStates();
    }

    /// <summary>
    /// Clears states only when the count dropped. For example, going from 2 keyboards to 1 returns
    /// -1.
    /// </summary>
    public void OnKeyboardCountChanged(bool value) {
        if(this.UpdateHardwareTypeCount() < 0) this.ClearAllStates();
    }

    private int UpdateHardwareTypeCount() {
        int prevTypeCnt = this.hardwareKeyboardCount;
        int typeCnt;
        // If the driver count cannot be read, one keyboard is assumed, so a later successful read
        // of 0 still registers as a drop.
        if(HidInputSource.GetDriverCount(DeviceClass.Keyboard, out typeCnt)) {
            this.hardwareKeyboardCount = typeCnt;
        } else {
            this.hardwareKeyboardCount = 1; // assume one keyboard
        }
        return this.hardwareKeyboardCount - prevTypeCnt;
    }

    /// <summary>
    /// Clears only on focus loss while keyboard input is disallowed; regaining focus just refreshes
    /// the flag.
    /// </summary>
    private void OnApplicationFocusChanged(bool value) {
        this.isInputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        if(!value && !this.isInputAllowed) this.ClearAllStates();
    }

    /// <summary>
    /// Clears whenever a pause change leaves input disallowed.
    /// </summary>
    private void OnApplicationPauseChanged(bool value) {
        this.isInputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        if(!this.isInputAllowed) this.ClearAllStates();
    }

    private void OnEditorPausedChanged(bool value) { }

    /// <summary>
    /// Acts only when FixedUpdate is among the configured loops. It then clears just that loop's
    /// pressed flags, and held buttons stay down.
    /// </summary>
    private void OnTimeScalePauseChanged(bool value) {
        if((ReInput.configVars.updateLoop & Rewired.Config.UpdateLoopSetting.FixedUpdate) == 0) return;
        this.isInputAllowed = ReInput.IsInputAllowed(ControllerType.Keyboard);
        lock(this.keyboardStateLock) {
            this.updateLoopStates[this.updateLoopStates.fixedUpdateSetIndex].ClearPressedFlags();
        }
    }

    /// <summary>
    /// Ends the frame for the loop that finished, which clears that loop's pressed flags at most
    /// once per absolute frame.
    /// </summary>
    private void OnUpdateEnded(UpdateLoopType updateLoop) {
        lock(this.keyboardStateLock) {
            this.updateLoopStates.Get(updateLoop).RefreshFrame();
        }
    }

    private void UpdateKeyMapping() {
        this.ApplyKeyNames();
    }

    /// <summary>
    /// Resets both held and pressed values in every loop state.
    /// </summary>
    private void ClearAllStates() {
        lock(this.keyboardStateLock) {
            for(int count = this.updateLoopStates.Count, index = 0; index < count; index++) {
                this.updateLoopStates[index].ClearAll();
            }
        }
    }

    /// <summary>
    /// Sets a label for every key code in _scancodeInfo: a name from the system when
    /// useSystemKeyLabels is on, null otherwise. It then does the same for Shift, Control and Alt.
    /// </summary>
    public void ApplyKeyNames() {
        int count = _scancodeInfo.Count;
        KeyboardKeyCode keyCode;
        string keyName;
        for(int i = 0; i < count; i++) {
            keyCode = (KeyboardKeyCode)_scancodeInfo.GetKeyAt(i);
            // Uses the scan code when the entry has one and the Consts name otherwise. The result
            // can still be null when the system returns no text.
            keyName = this.useSystemKeyLabels ? GetGameVariantKeyName(keyCode, _scancodeInfo[i], this.useScanCodes) : null;
            Keyboard.SetKeyName(keyCode, keyName);
        }
        if(this.useSystemKeyLabels) {
            // Shift and Alt pass the long name for both name arguments. Control looks up a short
            // name first, which GetTrueModifierKeyName may replace with the default short name.
            string name = GetTrueModifierKeyName(ModifierKey.Shift, false, this.useScanCodes);
            Keyboard.SetModifierKeyName(ModifierKey.Shift, name, name);
            Keyboard.SetModifierKeyName(ModifierKey.Control, GetTrueModifierKeyName(ModifierKey.Control, true, this.useScanCodes), GetTrueModifierKeyName(ModifierKey.Control, false, this.useScanCodes));
            name = GetTrueModifierKeyName(ModifierKey.Alt, false, this.useScanCodes);
            Keyboard.SetModifierKeyName(ModifierKey.Alt, name, name);
            return;
        }
        Keyboard.SetModifierKeyName(ModifierKey.Shift, null, null);
        Keyboard.SetModifierKeyName(ModifierKey.Control, null, null);
        Keyboard.SetModifierKeyName(ModifierKey.Alt, null, null);
    }

    #region ISource

    public bool enabled {
        get { return this._enabled; }
        set {
            if(this._enabled == value) return;
            this._enabled = value;
        }
    }
    public InputSource inputSource { get { return InputSource.RawInput; } }
    /// <summary>
    /// Built on first access and reused. The map depends on no instance state.
    /// </summary>
    public HardwareControllerMap_Game hardwareMap {
        get {
            if(this.hardwareControllerMap == null) this.hardwareControllerMap = CreateMap_Hardware();
            return this.hardwareControllerMap;
        }
    }
    public int buttonCount { get { return keyboardKeyCount; } }

    #endregion

    #region IUnifiedKeyboardSource Implementation

    public Controller.Extension controllerExtension { get { return this.extension; } }

    /// <summary>
    /// Copies the current loop's held-or-pressed values into the updater, then ends that loop's
    /// frame, so pressed flags clear after the first copy in a new frame.
    /// </summary>
    public void UpdateInputData(ControllerDataUpdater dataUpdater) {
        lock(this.keyboardStateLock) this.updateLoopStates.Current.CopyButtonValues(dataUpdater);
    }

    public void Clear() {
        this.ClearAllStates();
    }

    #endregion

    #region Hardware Map Creation

    /// <summary>
    /// Builds a button-only map with keyboardKeyCount elements whose ids equal their indices and
    /// whose names come from Consts.keyboardKeyNames. All axis arrays are empty.
    /// </summary>
    private static HardwareControllerMap_Game CreateMap_Hardware() {
        ControllerElementIdentifier[] identifiers = new ControllerElementIdentifier[keyboardKeyCount];
        for(int i = 0; i < identifiers.Length; i++) {
            identifiers[i] = new ControllerElementIdentifier(i, Consts.keyboardKeyNames[i], Consts.keyboardKeyNames[i], string.Empty, ControllerElementType.Button, true);
        }
        int[] buttonIdentifierIds = new int[keyboardKeyCount];
        for(int i = 0; i < keyboardKeyCount; i++) {
            buttonIdentifierIds[i] = identifiers[i].id;
        }
        var buttonInfos = new HardwareButtonInfo[keyboardKeyCount];
        for(int i = 0; i < keyboardKeyCount; i++) {
            buttonInfos[i] = new HardwareButtonInfo();
        }
        return new HardwareControllerMap_Game("Keyboard", new HardwareControllerMapIdentifier(), identifiers, buttonIdentifierIds, new int[0],
            new AxisCalibrationData[0],
            new AxisRange[0],
            new HardwareAxisInfo[0],
            buttonInfos,
            null
        );
    }
    #endregion

    #region Static Methods

    /// <summary>
    /// Labels from the first scan sequence when it has a scan code. Otherwise it uses the Consts
    /// name list, and usePreferredName is ignored.
    /// </summary>
    private static string GetGameVariantKeyName(KeyboardKeyCode keyCode, ScanCodeEntryBase entry, bool usePreferredName) {
        if(entry[0].ScanCode >= 0) {
            return KeyLabelFromScancode(entry[0].ScanCode, entry[0].ScanFlags, usePreferredName);
        }
        return GetKeyboardKeyCodeName(keyCode);
    }

    /// <summary>
    /// Character keys listed in _useNonExtendedVKeyValues are named by the character they type, and
    /// all other keys by GetKeyNameTextW. The result is then title-cased.
    /// </summary>
    private static string KeyLabelFromScancode(int sc, ScanCodeFlags scFlags, bool usePreferredName) {
        string kName;
        var scancode = new ScanCodeKey(sc, scFlags);
        uint sc2 = scancode.CombinedCode;

        if(ArrayTools.Contains<int>(_useNonExtendedVKeyValues, sc)) {
            kName = GetCharacterKeyName(sc, scFlags);
            // A character key with no printable result returns null; it does not fall back to
            // GetKeyNameTextW.
            if(string.IsNullOrEmpty(kName)) return null;
        } else {
            // Builds the GetKeyNameTextW argument, with the scan code from bit 16 upward and bit
            // 24 as the extended flag.
            int t = (int)sc2 << 16;
            if((scFlags & ScanCodeFlags.E0) != 0 || (scFlags & ScanCodeFlags.E1) != 0) {
                t |= (1 << 24); // set extended bit
            }
            int ret;
            // These branches substitute fixed arguments for the scan codes that Pause and Num Lock
            // share. With preferred names the choice goes by scan code and flags; without, it goes
            // by the mapped virtual key.
            if(usePreferredName) {
                if(sc == 0x45 && (short)scFlags == (short)ScanCodeFlags.Make) {
                    t = 0x1450001; // extended 0x45: Num Lock
                } else if(sc == 0x1d && (scFlags & ScanCodeFlags.E1) != 0) {
                    t = 0x450001; // non-extended 0x45: Pause
                }
            } else {
                var key = scancode.ToKeys();
                if(key == Keys.Pause) {
                    t = 0x450001;
                } else if(key == Keys.NumLock) {
                    t = 0x1450001;
                }
            }
            // Returns the number of characters written; zero or less means the key has no name.
            ret = NativeMethods.GetKeyNameTextW(t, rawInputKeyCharBuffer, rawInputKeyCharBuffer.Length);
            if(ret <= 0) return null;
            kName = new string(rawInputKeyCharBuffer, 0, ret);
            if(string.IsNullOrEmpty(kName)) return null;
        }
        // Invariant culture makes the casing independent of the current culture, e.g. "PAGE UP"
        // becomes "Page Up".
        TextInfo tInfo = CultureInfo.InvariantCulture.TextInfo;
        string tInfoLower = tInfo.ToLower(kName);
        if(!string.IsNullOrEmpty(tInfoLower)) kName = tInfo.ToTitleCase(tInfoLower);
        return kName;
    }

    /// <summary>
    /// Asks ToUnicode what the key produces with no modifiers, using a state array in which only
    /// this key is down. A dead key returns a negative count, and its character is kept unless it
    /// is empty or a control character. A single control character also returns null.
    /// </summary>
    private static unsafe string GetCharacterKeyName(int sc, ScanCodeFlags flags) {
        var key = new ScanCodeKey(sc, flags);
        var vKey = key.ToKeys();
        if(vKey == Keys.None) return null;
        byte* keyboardstate = stackalloc byte[keyDataLength];
        MarshalTools.Memset(keyboardstate, keyDataLength); // All keys are not pressed
        keyboardstate[(int)vKey] = 128; // make the key we're checking pressed
        int ret = NativeMethods.ToUnicode((uint)vKey, key.CombinedCode, (IntPtr)keyboardstate, RawKeyboardSource.rawInputKeyCharBuffer, RawKeyboardSource.rawInputKeyCharBuffer.Length, 4u);
        if(ret < 0) { // dead key
            if(RawKeyboardSource.rawInputKeyCharBuffer[0] == 0 || char.IsControl(RawKeyboardSource.rawInputKeyCharBuffer[0])) return null;
            // Turns a dead key's negative count into the positive length of its characters.
            ret = -ret;
        }
        if(ret <= 0 || (ret == 1 && char.IsControl(RawKeyboardSource.rawInputKeyCharBuffer[0]))) return null;
        return new string(RawKeyboardSource.rawInputKeyCharBuffer, 0, ret);
    }

    /// <summary>
    /// Gets a Shift, Control or Alt label from a scan code. That is the left-hand scan code when
    /// useScanCode is set, otherwise the scan code the generic virtual key maps to. If no scan code
    /// or no name is found, the Consts default is used, and a short Control name that comes back as
    /// "control" also uses the default.
    /// </summary>
    private static string GetTrueModifierKeyName(ModifierKey mod, bool shortName, bool useScanCode) {
        string nameByPref = null;
        ScanCodeKey sk = default(ScanCodeKey);
        if(useScanCode) { // Use the left keys so labels are written properly
            switch(mod) {
                case ModifierKey.Shift:
                    sk.VirtualKey = 0x2A; // Left Shift
                    break;
                case ModifierKey.Control:
                    sk.VirtualKey = 0x1D; // Left Control
                    break;
                case ModifierKey.Alt:
                    sk.VirtualKey = 0x38; // Left Alt
                    break;
                case ModifierKey.None:
                default:
                    nameByPref = null;
                    break;
            }
        } else {
            Keys key;
            switch(mod) {
                case ModifierKey.Shift:
                    key = Keys.Shift;
                    break;
                case ModifierKey.Control:
                    key = Keys.Control;
                    break;
                case ModifierKey.Alt:
                    key = Keys.Alt;
                    break;
                case ModifierKey.None:
                default:
                    key = Keys.None;
                    nameByPref = null;
                    break;
            }
            if(key != Keys.None) {
                sk = ScanCodeKey.FromKeys(key);
            }
        }
        // A zero here comes from ModifierKey.None or a failed mapping; nameByPref then stays null
        // for the fallback below.
        if(sk.VirtualKey != 0) {
            nameByPref = KeyLabelFromScancode(sk.VirtualKey, sk.ScanCodeFlagsValue, useScanCode);
            if(shortName && !string.IsNullOrEmpty(nameByPref) && string.Equals(nameByPref, "control", StringComparison.OrdinalIgnoreCase)) {
                return GetNonPlatformSpecificModifierKeyName(mod, shortName); // "CTRL" is expected instead of "Control"
            }
        }
        if(string.IsNullOrEmpty(nameByPref)) { // Use the default name
            nameByPref = GetNonPlatformSpecificModifierKeyName(mod, shortName);
        }
        return nameByPref;
    }

    /// <summary>
    /// Returns null when the code is not in the Consts value list. The name list is indexed in step
    /// with that value list.
    /// </summary>
    private static string GetKeyboardKeyCodeName(KeyboardKeyCode key) {
        int index = Consts.keyboardKeyValues.IndexOf((int)key);
        if(index < 0) return null;
        return Consts.keyboardKeyNames[index];
    }

    /// <summary>
    /// Returns null when the modifier has no Consts entry.
    /// </summary>
    private static string GetNonPlatformSpecificModifierKeyName(ModifierKey mod, bool shortName) {
        Keyboard.ModifierKeyInfo info;
        if(!Consts.modifierKeyInfo.TryGetValue((int)mod, out info)) return null;
        if(!shortName) return info.longName;
        return info.shortName;
    }

    /// <summary>
    /// Builds a table key from the scan code and flags: bit 8 is set for E0 and bit 9 for E1. For
    /// example, 29 with E1 gives 541.
    /// </summary>
    private static int ComposeScancodeTableKey(int sc, ScanCodeFlags flags) {
        if((flags & ScanCodeFlags.E0) != 0) sc |= (1 << 8);
        if((flags & ScanCodeFlags.E1) != 0) sc |= (1 << 9);
        return sc;
    }

    /// <summary>
    /// Drops the make/break information and keeps only E0 and E1, so callers can OR in Break or
    /// Make themselves.
    /// </summary>
    public static ScanCodeFlags KeepExtendedFlags(ScanCodeFlags flags) {
        var f = ScanCodeFlags.Make;
        if((flags & ScanCodeFlags.E0) != 0) f |= ScanCodeFlags.E0;
        if((flags & ScanCodeFlags.E1) != 0) f |= ScanCodeFlags.E1;
        return f;
    }

    /// <summary>
    /// Unlike ProcessEvent's own test, this counts KeyLast as down too.
    /// </summary>
    private static bool IsDownState(KeyState state) {
        switch(state) {
            case KeyState.KeyFirst:
            case KeyState.SystemKeyDown:
            case KeyState.KeyLast:
                return true;
        }
        return false;
    }

    /// <summary>
    /// Works out which side of a generic modifier changed by comparing GetAsyncKeyState, the
    /// physical state now, with GetKeyState, the state as of the message being handled. The first
    /// changed side goes in key1Pressed and a second one in key2Pressed. Returns false when neither
    /// side differs.
    /// </summary>
    private static bool DetermineModifierKeyState(KeyState state, Keys key1, Keys key2, out Keys key1Pressed, out Keys key2Pressed) {
        key1Pressed = Keys.None;
        key2Pressed = Keys.None;
        bool asyncDown1 = (NativeMethods.GetAsyncKeyState((int)key1) & 0x8000) != 0;
        bool asyncDown2 = (NativeMethods.GetAsyncKeyState((int)key2) & 0x8000) != 0;
        if(IsDownState(state)) {
            // newly pressed keys are down now but not yet in the key state
            if(asyncDown1 && (NativeMethods.GetKeyState((int)key1) & 0x8000) == 0) key1Pressed = key1;
            if(asyncDown2 && (NativeMethods.GetKeyState((int)key2) & 0x8000) == 0) {
                if(key1Pressed == Keys.None) key1Pressed = key2; // use first key
                else key2Pressed = key2; // use second key
            }
        } else { // newly released keys are up now but still down in the key state
            if(!asyncDown1 && (NativeMethods.GetKeyState((int)key1) & 0x8000) != 0) key1Pressed = key1;
            if(!asyncDown2 && (NativeMethods.GetKeyState((int)key2) & 0x8000) != 0) {
                if(key1Pressed == Keys.None) key1Pressed = key2; // use first key
                else key2Pressed = key2; // use second key
            }
        }
        return key1Pressed != Keys.None;
    }

    /// <summary>
    /// Gives the left and right codes for the three generic modifiers; any other key yields false
    /// and None.
    /// </summary>
    private static bool ConvertGenericModifierKey(Keys key, out Keys convertedKey1, out Keys convertedKey2) {
        switch(key) {
            case Keys.ControlKey:
                convertedKey1 = Keys.LControlKey;
                convertedKey2 = Keys.RControlKey;
                return true;
            case Keys.Menu:
                convertedKey1 = Keys.LMenu;
                convertedKey2 = Keys.RMenu;
                return true;
            case Keys.ShiftKey:
                convertedKey1 = Keys.LShiftKey;
                convertedKey2 = Keys.RShiftKey;
                return true;
            default:
                convertedKey1 = Keys.None;
                convertedKey2 = Keys.None;
                return false;
        }
    }

    /// <summary>
    /// True only for the generic codes; side-specific modifiers return false.
    /// </summary>
    private static bool IsModifierKey(Keys key) {
        switch(key) {
            case Keys.ShiftKey:
            case Keys.ControlKey:
            case Keys.Menu:
                return true;
        }
        return false;
    }

    private static bool IsModifierOrWindowsKey(Keys key) {
        switch(key) {
            case Keys.ShiftKey:
            case Keys.ControlKey:
            case Keys.Menu:
            case Keys.LWin:
            case Keys.RWin:
            case Keys.LShiftKey:
            case Keys.RShiftKey:
            case Keys.LControlKey:
            case Keys.RControlKey:
            case Keys.LMenu:
            case Keys.RMenu:
                return true;
        }
        return false;
    }

    private static bool IsNavigationKey(Keys key) {
        switch(key) {
            case Keys.Prior:
            case Keys.Next:
            case Keys.End:
            case Keys.Home:
            case Keys.Left:
            case Keys.Up:
            case Keys.Right:
            case Keys.Down:
            case Keys.Insert:
            case Keys.Delete:
            case Keys.Divide:
            case Keys.NumLock:
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns how many codes were written into keyCodes. Layout-dependent keys come only from the
    /// layout tables and give 0 or 1 code. Other keys go through a fixed switch, where RMenu writes
    /// two codes, so keyCodes needs at least two slots; unknown keys write none.
    /// </summary>
    public static int TranslateVirtualKeyToCodes(Keys key, ScanCodeFlags flags, KeyboardKeyCode[] keyCodes, KeyboardLayout layout) {
        int count = 0;
        // Example: OemQuestion with the German layout is missing from the German map, so the US
        // map supplies Slash.
        if(IsLayoutDependentKey(key)) {
            KeyboardKeyCode keyCode;
            if(TryGetLayoutKeyCode(key, layout, out keyCode)) {
                keyCodes[count++] = keyCode;
            }
            return count;
        }
        switch(key) {
            case Keys.None: keyCodes[count++] = KeyboardKeyCode.None; break;
            case Keys.A: keyCodes[count++] = KeyboardKeyCode.A; break;
            case Keys.B: keyCodes[count++] = KeyboardKeyCode.B; break;
            case Keys.C: keyCodes[count++] = KeyboardKeyCode.C; break;
            case Keys.D: keyCodes[count++] = KeyboardKeyCode.D; break;
            case Keys.E: keyCodes[count++] = KeyboardKeyCode.E; break;
            case Keys.F: keyCodes[count++] = KeyboardKeyCode.F; break;
            case Keys.G: keyCodes[count++] = KeyboardKeyCode.G; break;
            case Keys.H: keyCodes[count++] = KeyboardKeyCode.H; break;
            case Keys.I: keyCodes[count++] = KeyboardKeyCode.I; break;
            case Keys.J: keyCodes[count++] = KeyboardKeyCode.J; break;
            case Keys.K: keyCodes[count++] = KeyboardKeyCode.K; break;
            case Keys.L: keyCodes[count++] = KeyboardKeyCode.L; break;
            case Keys.M: keyCodes[count++] = KeyboardKeyCode.M; break;
            case Keys.N: keyCodes[count++] = KeyboardKeyCode.N; break;
            case Keys.O: keyCodes[count++] = KeyboardKeyCode.O; break;
            case Keys.P: keyCodes[count++] = KeyboardKeyCode.P; break;
            case Keys.Q: keyCodes[count++] = KeyboardKeyCode.Q; break;
            case Keys.R: keyCodes[count++] = KeyboardKeyCode.R; break;
            case Keys.S: keyCodes[count++] = KeyboardKeyCode.S; break;
            case Keys.T: keyCodes[count++] = KeyboardKeyCode.T; break;
            case Keys.U: keyCodes[count++] = KeyboardKeyCode.U; break;
            case Keys.V: keyCodes[count++] = KeyboardKeyCode.V; break;
            case Keys.W: keyCodes[count++] = KeyboardKeyCode.W; break;
            case Keys.X: keyCodes[count++] = KeyboardKeyCode.X; break;
            case Keys.Y: keyCodes[count++] = KeyboardKeyCode.Y; break;
            case Keys.Z: keyCodes[count++] = KeyboardKeyCode.Z; break;
            case Keys.D0: keyCodes[count++] = KeyboardKeyCode.Alpha0; break;
            case Keys.D1: keyCodes[count++] = KeyboardKeyCode.Alpha1; break;
            case Keys.D2: keyCodes[count++] = KeyboardKeyCode.Alpha2; break;
            case Keys.D3: keyCodes[count++] = KeyboardKeyCode.Alpha3; break;
            case Keys.D4: keyCodes[count++] = KeyboardKeyCode.Alpha4; break;
            case Keys.D5: keyCodes[count++] = KeyboardKeyCode.Alpha5; break;
            case Keys.D6: keyCodes[count++] = KeyboardKeyCode.Alpha6; break;
            case Keys.D7: keyCodes[count++] = KeyboardKeyCode.Alpha7; break;
            case Keys.D8: keyCodes[count++] = KeyboardKeyCode.Alpha8; break;
            case Keys.D9: keyCodes[count++] = KeyboardKeyCode.Alpha9; break;
            case Keys.NumPad0: keyCodes[count++] = KeyboardKeyCode.Keypad0; break;
            case Keys.NumPad1: keyCodes[count++] = KeyboardKeyCode.Keypad1; break;
            case Keys.NumPad2: keyCodes[count++] = KeyboardKeyCode.Keypad2; break;
            case Keys.NumPad3: keyCodes[count++] = KeyboardKeyCode.Keypad3; break;
            case Keys.NumPad4: keyCodes[count++] = KeyboardKeyCode.Keypad4; break;
            case Keys.NumPad5: keyCodes[count++] = KeyboardKeyCode.Keypad5; break;
            case Keys.NumPad6: keyCodes[count++] = KeyboardKeyCode.Keypad6; break;
            case Keys.NumPad7: keyCodes[count++] = KeyboardKeyCode.Keypad7; break;
            case Keys.NumPad8: keyCodes[count++] = KeyboardKeyCode.Keypad8; break;
            case Keys.NumPad9: keyCodes[count++] = KeyboardKeyCode.Keypad9; break;
            case Keys.Decimal: keyCodes[count++] = KeyboardKeyCode.KeypadPeriod; break;
            case Keys.Divide: keyCodes[count++] = KeyboardKeyCode.KeypadDivide; break;
            case Keys.Multiply: keyCodes[count++] = KeyboardKeyCode.KeypadMultiply; break;
            case Keys.Subtract: keyCodes[count++] = KeyboardKeyCode.KeypadMinus; break;
            case Keys.Add: keyCodes[count++] = KeyboardKeyCode.KeypadPlus; break;
            case Keys.Return:
                if((flags & ScanCodeFlags.E0) != 0) keyCodes[count++] = KeyboardKeyCode.KeypadEnter; // numpad enter is extended
                else keyCodes[count++] = KeyboardKeyCode.Return;
                break;
            case Keys.Back: keyCodes[count++] = KeyboardKeyCode.Backspace; break;
            case Keys.Tab: keyCodes[count++] = KeyboardKeyCode.Tab; break;
            case Keys.Clear: keyCodes[count++] = KeyboardKeyCode.Clear; break;
            case Keys.Cancel:
            case Keys.Pause:
                keyCodes[count++] = KeyboardKeyCode.Pause;
                break;
            case Keys.Escape: keyCodes[count++] = KeyboardKeyCode.Escape; break;
            case Keys.Space: keyCodes[count++] = KeyboardKeyCode.Space; break;
            case Keys.Delete: keyCodes[count++] = KeyboardKeyCode.Delete; break;
            case Keys.Up: keyCodes[count++] = KeyboardKeyCode.UpArrow; break;
            case Keys.Down: keyCodes[count++] = KeyboardKeyCode.DownArrow; break;
            case Keys.Right: keyCodes[count++] = KeyboardKeyCode.RightArrow; break;
            case Keys.Left: keyCodes[count++] = KeyboardKeyCode.LeftArrow; break;
            case Keys.Insert: keyCodes[count++] = KeyboardKeyCode.Insert; break;
            case Keys.Home: keyCodes[count++] = KeyboardKeyCode.Home; break;
            case Keys.End: keyCodes[count++] = KeyboardKeyCode.End; break;
            case Keys.Prior: keyCodes[count++] = KeyboardKeyCode.PageUp; break;
            case Keys.Next: keyCodes[count++] = KeyboardKeyCode.PageDown; break;
            case Keys.F1: keyCodes[count++] = KeyboardKeyCode.F1; break;
            case Keys.F2: keyCodes[count++] = KeyboardKeyCode.F2; break;
            case Keys.F3: keyCodes[count++] = KeyboardKeyCode.F3; break;
            case Keys.F4: keyCodes[count++] = KeyboardKeyCode.F4; break;
            case Keys.F5: keyCodes[count++] = KeyboardKeyCode.F5; break;
            case Keys.F6: keyCodes[count++] = KeyboardKeyCode.F6; break;
            case Keys.F7: keyCodes[count++] = KeyboardKeyCode.F7; break;
            case Keys.F8: keyCodes[count++] = KeyboardKeyCode.F8; break;
            case Keys.F9: keyCodes[count++] = KeyboardKeyCode.F9; break;
            case Keys.F10: keyCodes[count++] = KeyboardKeyCode.F10; break;
            case Keys.F11: keyCodes[count++] = KeyboardKeyCode.F11; break;
            case Keys.F12: keyCodes[count++] = KeyboardKeyCode.F12; break;
            case Keys.F13: keyCodes[count++] = KeyboardKeyCode.F13; break;
            case Keys.F14: keyCodes[count++] = KeyboardKeyCode.F14; break;
            case Keys.F15: keyCodes[count++] = KeyboardKeyCode.F15; break;
            case Keys.NumLock: keyCodes[count++] = KeyboardKeyCode.Numlock; break;
            case Keys.Capital: keyCodes[count++] = KeyboardKeyCode.CapsLock; break;
            case Keys.Scroll: keyCodes[count++] = KeyboardKeyCode.ScrollLock; break;
            case Keys.RShiftKey: keyCodes[count++] = KeyboardKeyCode.RightShift; break;
            case Keys.LShiftKey: keyCodes[count++] = KeyboardKeyCode.LeftShift; break;
            case Keys.RControlKey: keyCodes[count++] = KeyboardKeyCode.RightControl; break;
            case Keys.LControlKey: keyCodes[count++] = KeyboardKeyCode.LeftControl; break;
            // Right Alt reports both AltGr and RightAlt, which fills a two-slot buffer.
            case Keys.RMenu:
                keyCodes[count++] = KeyboardKeyCode.AltGr;
                keyCodes[count++] = KeyboardKeyCode.RightAlt;
                break;
            case Keys.LMenu: keyCodes[count++] = KeyboardKeyCode.LeftAlt; break;
            case Keys.RWin: keyCodes[count++] = KeyboardKeyCode.RightCommand; break;
            case Keys.LWin: keyCodes[count++] = KeyboardKeyCode.LeftCommand; break;
            case Keys.Help: keyCodes[count++] = KeyboardKeyCode.Help; break;
            case Keys.Snapshot: keyCodes[count++] = KeyboardKeyCode.Print; break;
            case Keys.Apps: keyCodes[count++] = KeyboardKeyCode.Menu; break;
            default: break;
        }
        return count;
    }

    /// <summary>
    /// Finds every key code that shares the scan code and E0/E1 flags, copies at most
    /// keyCodes.Length of them, and returns the count. Returns 0 when the combination is not in the
    /// table.
    /// </summary>
    public static int TranslateScanCodeToCodes(int scancode, ScanCodeFlags flags, KeyboardKeyCode[] keyCodes, KeyboardLayout layout) {
        KeyValuePair<int, List<KeyCodeMapping>> entry;
        if(!_keyCodesByScancode.TryGetEntry(ComposeScancodeTableKey(scancode, flags), out entry)) return 0;
        List<KeyCodeMapping> list = entry.Value;
        int count = list.Count;
        // With a two-slot buffer, a list of three codes is cut to its first two.
        if(count >= keyCodes.Length) count = keyCodes.Length;
        for(int i = 0; i < count; i++) {
            keyCodes[i] = list[i].KeyCode;
        }
        return count;
    }

    /// <summary>
    /// Resolves the active layout, cached by layout handle. The layout name is parsed as hex, e.g.
    /// "00000409" gives 1033, and a name that cannot be parsed gives US. The result is also stored
    /// in the static CurrentLayout.
    /// </summary>
    private static unsafe KeyboardLayout GetCurrentKeyboardLayout() {
        IntPtr handle = NativeMethods.GetKeyboardLayout(0u);
        if(handle == lastKeyboardLayoutHandle) return CurrentLayout;
        KeyboardLayout layout = KeyboardLayout.US;
        byte* nameBuffer = stackalloc byte[128];
        NativeMethods.GetKeyboardLayoutNameW((IntPtr)nameBuffer);
        int layoutId;
        if(int.TryParse(Marshal.PtrToStringUni((IntPtr)nameBuffer), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out layoutId)) {
            int index = ArrayTools.IndexOf(_keyboardLayoutValues, layoutId);
            if(index >= 0) {
                layout = (KeyboardLayout)_keyboardLayoutValues[index];
            } else {
                layout = (KeyboardLayout)layoutId;
            }
        }
        lastKeyboardLayoutHandle = handle;
        CurrentLayout = layout;
        return layout;
    }

    /// <summary>
    /// Uses the layout's own map when one exists, else the US map, and a miss in a non-US layout
    /// retries the US map. For example, UK with Oemtilde gives Quote, while UK with OemMinus falls
    /// back to Minus.
    /// </summary>
    private static bool TryGetLayoutKeyCode(Keys key, KeyboardLayout layout, out KeyboardKeyCode keyCode) {
        keyCode = KeyboardKeyCode.None;
        Dictionary<int, KeyboardKeyCode> map;
        if(!_layoutKeyRemaps.TryGetValue((int)layout, out map)) {
            map = _layoutKeyRemaps[1033];
        }
        bool found = map.TryGetValue((int)key, out keyCode);
        if(!found && layout != KeyboardLayout.US) { // fall back to the US layout
            map = _layoutKeyRemaps[1033];
            found = map.TryGetValue((int)key, out keyCode);
        }
        return found;
    }

    private static bool IsLayoutDependentKey(Keys key) {
        return ArrayTools.Contains<int>(_vkeysToRemapOnLayouts, (int)key);
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// Unsubscribes from the ReInput events and skips the finalizer.
    /// </summary>
    public void Dispose() {
        this.ReleaseResources(true);
        GC.SuppressFinalize(this);
    }

    ~RawKeyboardSource() {
        this.ReleaseResources(false);
    }

    /// <summary>
    /// Runs at most once and removes every handler the constructor added.
    /// </summary>
    protected virtual void ReleaseResources(bool disposing) {
        if(this._disposed) return;
        ReInput.ApplicationFocusChangedEvent -= this.OnApplicationFocusChanged;
        ReInput.ApplicationPauseChangedEvent -= this.OnApplicationPauseChanged;
        ReInput.EditorPauseChangedEvent -= this.OnEditorPausedChanged;
        ReInput.UpdateEndedEvent -= this.OnUpdateEnded;
        ReInput.TimeScalePauseChangedEvent -= this.OnTimeScalePauseChanged;
        this._disposed = true;
    }

    #endregion

    #region Classes

    /// <summary>
    /// Button state for one update loop. buttonValues holds whether each button is down, and
    /// pressedValues latches a down transition until the frame ends, so a press and release between
    /// two reads still shows once.
    /// </summary>
    private class UpdateLoopState {

        /// <summary>
        /// Size of the translation buffer shared by all instances; it fits the two codes RMenu
        /// produces.
        /// </summary>
        private const int maxKeyCodes = 2;

        private readonly UpdateLoopType updateLoop;
        private bool[] buttonValues;
        private bool[] pressedValues;
        private uint frame;

        // single shared buffer to avoid allocations
        private static readonly KeyboardKeyCode[] keyCodeBuffer = new KeyboardKeyCode[maxKeyCodes];

        public UpdateLoopState(UpdateLoopType updateLoop) {
            this.updateLoop = updateLoop;
            this.buttonValues = new bool[keyboardKeyCount];
            this.pressedValues = new bool[keyboardKeyCount];
        }

        /// <summary>
        /// Translates the event to at most two key codes and sets each mapped button down or up; a
        /// key code outside the index table is skipped. Example: a KeyFirst for LMenu while the
        /// button is up sets both buttonValues and pressedValues, and the KeyUp that follows clears
        /// only buttonValues.
        /// </summary>
        public void ProcessKeyEvent(bool useScanCodes, Keys vkey, int scancode, ScanCodeFlags scFlags, KeyState state, KeyboardLayout kbLayout) {
            int count;
            if(useScanCodes) {
                count = RawKeyboardSource.TranslateScanCodeToCodes(scancode, scFlags, keyCodeBuffer, kbLayout);
            } else {
                count = RawKeyboardSource.TranslateVirtualKeyToCodes(vkey, scFlags, keyCodeBuffer, kbLayout);
            }
            for(int i = 0; i < count; i++) {
                int keyCode = (int)keyCodeBuffer[i];
                if(keyCode < 0 || keyCode >= RawKeyboardSource.keyCodeToButtonIndex.Length) continue;
                bool isDown;
                if(state == KeyState.KeyFirst || state == KeyState.SystemKeyDown) {
                    isDown = true;
                } else {
                    isDown = false;
                }
                int index = RawKeyboardSource.keyCodeToButtonIndex[keyCode];
                bool wasDown = this.buttonValues[index];
                this.buttonValues[index] = isDown;

                // If this is a new Down event, register a temporary Down event
                if(!wasDown && isDown) {
                    this.pressedValues[index] = true;
                }
            }
        }

        /// <summary>
        /// Reports a button as down when it is held or was pressed this frame, then ends the frame.
        /// </summary>
        public void CopyButtonValues(ControllerDataUpdater updater) {
            bool[] values = updater.buttonValues;
            for(int i = 0; i < keyboardKeyCount; i++) {
                values[i] = this.buttonValues[i] || this.pressedValues[i];
            }
            this.EndFrame();
        }

        public void RefreshFrame() {
            this.EndFrame();
        }

        /// <summary>
        /// Clears pressed flags at most once per ReInput.absFrame; later calls in the same frame
        /// leave them alone.
        /// </summary>
        private void EndFrame() {
            if(this.frame == ReInput.absFrame) return;
            this.ClearPressedFlags();
            this.frame = ReInput.absFrame;
        }

        public void ClearPressedFlags() {
            Array.Clear(this.pressedValues, 0, keyboardKeyCount);
        }

        public void ClearAll() {
            Array.Clear(this.buttonValues, 0, keyboardKeyCount);
            Array.Clear(this.pressedValues, 0, keyboardKeyCount);
        }

        private enum KeyDirection {
            None = 0,
            Down = 1,
            Up = 2
        }
    }

    /// <summary>
    /// Scan-code data for one key, read like a list bounded by Count.
    /// </summary>
    private abstract class ScanCodeEntryBase {

        /// <summary>
        /// The number of scan codes associated with a keyboard key.
        /// </summary>
        public abstract int Count { get; }

        /// <summary>
        /// Scancode info for a keyboard key.
        /// </summary>
        /// <param name="index">Index.</param>
        public abstract SingleScanCodeEntry this[int index] { get; }
    }

    /// <summary>
    /// One scan sequence. ScanCode is -1 when the key has none, and ScanFlags holds the E0/E1
    /// prefix.
    /// </summary>
    private class SingleScanCodeEntry : ScanCodeEntryBase {
        public readonly int RawCode;
        public readonly int ScanCode;
        public readonly ScanCodeFlags ScanFlags;
        public readonly int SlotIndex;

        public override int Count { get { return 1; } }
        /// <summary>
        /// Every index returns this entry, so loops bounded by Count read it once.
        /// </summary>
        public override SingleScanCodeEntry this[int index] { get { return this; } }

        public SingleScanCodeEntry(int rawCode, int scanCode, ScanCodeFlags scanFlags, int slotIndex) {
            this.RawCode = rawCode;
            this.ScanCode = scanCode;
            this.ScanFlags = scanFlags;
            this.SlotIndex = slotIndex;
        }
    }

    /// <summary>
    /// Holds the several scan sequences of one key, in the order the table gives them.
    /// </summary>
    private class MultiScanCodeEntry : ScanCodeEntryBase {
        private readonly SingleScanCodeEntry[] entries;
        public override int Count { get { return this.entries.Length; } }
        public override SingleScanCodeEntry this[int index] { get { return this.entries[index]; } }

        public MultiScanCodeEntry(params SingleScanCodeEntry[] entries) {
            this.entries = entries;
        }
    }

    /// <summary>
    /// Pairs a key code with its full scan-code entry inside the reverse lookup lists.
    /// </summary>
    private class KeyCodeMapping {

        /// <summary>
        /// The key code.
        /// </summary>
        public readonly KeyboardKeyCode KeyCode;

        /// <summary>
        /// The scancode info.
        /// </summary>
        public readonly ScanCodeEntryBase Entry;

        public KeyCodeMapping(KeyboardKeyCode keyCode, ScanCodeEntryBase entry) {
            this.KeyCode = keyCode;
            this.Entry = entry;
        }
    }

    private class LayoutInfo {
        public string LayoutName;
    }

    /// <summary>
    /// A scan code, stored in VirtualKey, together with its flags. It converts to and from the
    /// combined form MapVirtualKeyW uses, whose high byte is 0xE0 or 0xE1 for extended codes.
    /// </summary>
    private struct ScanCodeKey {

        public const int BufferSize = keyDataLength;

        public int VirtualKey;
        public ScanCodeFlags ScanCodeFlagsValue;

        public ScanCodeKey(int sc, ScanCodeFlags flags) {
            this.VirtualKey = sc;
            this.ScanCodeFlagsValue = flags;
        }

        public uint CombinedCode {
            get { return EncodeCode(this.VirtualKey, this.ScanCodeFlagsValue); }
            set { DecodeCode(value, out this.VirtualKey, out this.ScanCodeFlagsValue); }
        }

        /// <summary>
        /// Returns None when the system has no mapping or gives a value outside the virtual-key
        /// range.
        /// </summary>
        public Keys ToKeys() {
            uint key = NativeMethods.MapVirtualKeyW(this.CombinedCode, MessageParentHandles.MapScancodeToVirtualKeyEx);
            if(key == 0 || key >= 256) return Keys.None;
            return (Keys)key;
        }

        public static ScanCodeKey FromCombinedCode(uint scancodeInfo) {
            return new ScanCodeKey { CombinedCode = scancodeInfo };
        }

        /// <summary>
        /// When no mapping exists, VirtualKey ends up 0, which GetTrueModifierKeyName treats as
        /// absent.
        /// </summary>
        public static ScanCodeKey FromKeys(Keys key) {
            ScanCodeKey t;
            t = default(ScanCodeKey);
            DecodeCode(NativeMethods.MapVirtualKeyW((uint)key, MessageParentHandles.MapVirtualKeyToScancodeEx), out t.VirtualKey, out t.ScanCodeFlagsValue);
            return t;
        }

        /// <summary>
        /// Example: 29 with E0 gives 0xE01D. E1 is applied after E0, so it wins when both are set.
        /// </summary>
        public static uint EncodeCode(int sc, ScanCodeFlags flags) {
            int ext_sc = sc;
            if((flags & ScanCodeFlags.E0) != 0) ext_sc = (ext_sc & ~0xFF00) | 0xE000;
            if((flags & ScanCodeFlags.E1) != 0) ext_sc = (ext_sc & ~0xFF00) | 0xE100;
            return (uint)ext_sc;
        }

        /// <summary>
        /// A low byte above 121 is treated as a break code and has 128 taken off, e.g. 0x9D gives
        /// 29 with Break. A high byte of 0xE0 or 0xE1 adds that flag.
        /// </summary>
        public static void DecodeCode(uint extScancode, out int sc, out ScanCodeFlags flags) {
            byte b = (byte)(extScancode & 0xFF); // low byte is the scancode
            if(b <= 121) {
                flags = ScanCodeFlags.Make;
                sc = b;
            } else {
                flags = ScanCodeFlags.Break;
                sc = b - 128;
            }
            byte bh = (byte)((extScancode >> 8) & 0xFF); // high byte contains E0 or E1 flags
            if(bh == 0xE0) flags |= ScanCodeFlags.E0;
            if(bh == 0xE1) flags |= ScanCodeFlags.E1;
        }
    }

    // How a keyboard event should be interpreted
    [CustomObfuscation(rename = false)]
    private enum KeyEventType {
        /// <summary>
        /// An event from HandleRealKeyEvent.
        /// </summary>
        Real,
        /// <summary>
        /// Produced by SyncKeyStates or by the modifier split; it is processed fully.
        /// </summary>
        Fake,
        /// <summary>
        /// Updates keyState only and leaves the loop states alone.
        /// </summary>
        FakeVKeyOnly,
    }

    #endregion
}
