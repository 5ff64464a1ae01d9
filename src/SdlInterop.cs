/*
 * Defines the data shapes and native entry points used to exchange window, input and device
 * information with native code. Eight sequential-layout event records share a 12-byte header of
 * Kind, Timestamp and WindowId. SdlEvent overlays all of them at offset 0, so one 20-byte buffer
 * can be read through whichever view its Kind value selects. EventType supplies the numeric codes
 * stored in every Kind field. SdlNativeCore and SdlNativeAlternate declare the same extern methods
 * for events, hints, windows, renderers, joysticks and game controllers.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Rewired.Platforms;

internal class SdlInterop
{
    private static Platform currentPlatform;

    /// <summary>
    /// Sequential layout keeps declaration order with natural alignment. Kind, Timestamp and
    /// WindowId fill bytes 0 to 11, the four single bytes fill 12 to 15, ScanCode sits at 16 and
    /// Modifiers at 18, for 20 bytes in total. Reordering, resizing or removing a field moves every
    /// later field and changes what native code finds at each offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KeyboardEvent
    {
        public EventType Kind;
        public uint Timestamp;
        public int WindowId;
        public byte State;
        public byte Repeat;
        /// <summary>
        /// Padding and Padding2 only hold position; without them ScanCode would move from offset 16
        /// to 14 and Modifiers from 18 to 16.
        /// </summary>
        public byte Padding;
        public byte Padding2;
        public short ScanCode;
        public ushort Modifiers;
    }

    /// <summary>
    /// Same 20-byte shape as KeyboardEvent, with Which at offset 12 and the two signed 16-bit
    /// coordinates at 16 and 18. Positions therefore range from -32768 to 32767.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MouseMotionEvent
    {
        public EventType Kind;
        public uint Timestamp;
        public int WindowId;
        public byte Which;
        public byte Repeat;
        public byte Padding;
        public byte Padding2;
        public short PositionX;
        public short PositionY;
    }

    /// <summary>
    /// Header plus four single bytes gives 16 bytes, with Clicks at offset 12 and Button at 13;
    /// nothing follows Padding, so no field reaches offsets 16 to 19 of the union.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MouseButtonEvent
    {
        public EventType Kind;
        public uint Timestamp;
        public int WindowId;
        public byte Clicks;
        public byte Button;
        public byte Repeat;
        public byte Padding;
    }

    /// <summary>
    /// 16 bytes: the shared header, then Pressed at offset 12 and Held at 13, with the two padding
    /// bytes closing out the record at 14 and 15.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ControllerButtonEvent
    {
        public EventType Kind;
        public uint Timestamp;
        public int WindowId;
        public byte Pressed;
        public byte Held;
        public byte Padding;
        public byte Padding2;
    }

    /// <summary>
    /// Only the shared 12-byte header; the union's bytes from offset 12 onward are not visible
    /// through this view.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct WindowEvent
    {
        public EventType Kind;
        public uint Timestamp;
        public int WindowId;
    }

    /// <summary>
    /// Field for field the same as KeyboardEvent, so both views of one SdlEvent return identical
    /// values at identical offsets, for example ScanCode at 16 in each.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TextInputEvent
    {
        public EventType Kind;
        public uint Timestamp;
        public int WindowId;
        public byte State;
        public byte Repeat;
        public byte Padding;
        public byte Padding2;
        public short ScanCode;
        public ushort Modifiers;
    }

    /// <summary>
    /// Laid out exactly like ControllerButtonEvent: 16 bytes, with Pressed at 12 and Held at 13.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct JoystickButtonEvent
    {
        public EventType Kind;
        public uint Timestamp;
        public int WindowId;
        public byte Pressed;
        public byte Held;
        public byte Padding;
        public byte Padding2;
    }

    /// <summary>
    /// Same 12-byte header-only shape as WindowEvent.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct QuitEvent
    {
        public EventType Kind;
        public uint Timestamp;
        public int WindowId;
    }

    /// <summary>
    /// The union's size is that of its largest members, KeyboardEvent, MouseMotionEvent and
    /// TextInputEvent, at 20 bytes. Writing through one view changes the bytes every other view
    /// reads. For example, setting Keyboard.ScanCode also sets MouseMotion.PositionX, because both
    /// sit at offset 16. A value written through the 12-byte Quit view leaves the remaining 8 bytes
    /// as they were.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct SdlEvent
    {
        /// <summary>
        /// With explicit layout, every member starts at offset 0 and they overlap. Keyboard starts
        /// at offset 0, sharing its bytes with this Kind, and each nested record also
        /// carries its own Kind field at the same place. Each member must keep its offset of 0.
        /// </summary>
        [FieldOffset(0)]
        public EventType Kind;
        [FieldOffset(0)]
        public KeyboardEvent Keyboard;
        [FieldOffset(0)]
        public MouseMotionEvent MouseMotion;
        [FieldOffset(0)]
        public MouseButtonEvent MouseButton;
        [FieldOffset(0)]
        public ControllerButtonEvent ControllerButton;
        [FieldOffset(0)]
        public WindowEvent Window;
        [FieldOffset(0)]
        public TextInputEvent TextInput;
        [FieldOffset(0)]
        public JoystickButtonEvent JoystickButton;
        [FieldOffset(0)]
        public QuitEvent Quit;
    }

    /// <summary>
    /// Each method is extern with no managed body, and PreserveSig keeps each signature exactly as
    /// declared. Int results such as window and hint status codes arrive as plain return values
    /// that callers have to check themselves.
    /// </summary>
    private class SdlNativeCore
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int FlushEvents(uint eventType);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern void Initialize();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int GetVersion();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int GetWindowFlags(nint window);

        /// <summary>
        /// Returns a raw native pointer rather than a string. Being private, it is reachable only
        /// from inside SdlNativeCore, and turning the pointed-to text into a managed string needs a
        /// separate marshaling step.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        private static extern nint GetWindowTitleNative(nint window);

        /// <summary>
        /// The Guid comes back by value as 16 bytes, so it can be compared or passed to
        /// GetJoystickNameForGuidNative without holding the joystick handle.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern Guid GetJoystickGuid(nint joystick);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern Guid GetJoystickGuidAt(int index);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int GetJoystickIndex(nint joystick);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int GetJoystickButtonCount(nint joystick);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int GetJoystickHatCount(nint joystick);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int GetJoystickAxisCount(nint joystick);

        /// <summary>
        /// Takes a device index, while GetJoystickIndex goes the other way, from a handle back to
        /// an index.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern nint GetJoystickHandle(int index);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern void CloseJoystick(nint joystick);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern bool IsGameController(nint joystick);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern bool IsJoystickPresent(int index);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern nint OpenGameController(int index);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern void CloseGameController(nint controller);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern bool IsGameControllerAttached(nint controller);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern nint GetGameControllerJoystick(nint controller);

        /// <summary>
        /// Like GetWindowTitleNative, this yields a pointer instead of text, and only members of
        /// SdlNativeCore can call it.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        private static extern nint GetGameControllerNameNative(nint controller);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        private static extern nint GetJoystickNameForGuidNative(Guid guid);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int SetHint(string hint);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern void DestroyRenderer(nint renderer);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern nint GetRendererWindow(nint renderer);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int GetWindowDisplayIndex(nint window);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int SetWindowOpacity(nint window, float opacity, uint flags);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int ShowWindow(nint window);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int HideWindow(nint window);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int RaiseWindow(nint window);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int MaximizeWindow(nint window);
    }

    /// <summary>
    /// Matches SdlNativeCore member for member, with the same names, accessibility and signatures.
    /// A caller can switch between the two classes without changing call sites, and a member added
    /// to one class must be added to the other to keep that true.
    /// </summary>
    private class SdlNativeAlternate
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int FlushEvents(uint eventType);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern void Initialize();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int GetVersion();

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int GetWindowFlags(nint window);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        private static extern nint GetWindowTitleNative(nint window);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern Guid GetJoystickGuid(nint joystick);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern Guid GetJoystickGuidAt(int index);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int GetJoystickIndex(nint joystick);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int GetJoystickButtonCount(nint joystick);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int GetJoystickHatCount(nint joystick);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int GetJoystickAxisCount(nint joystick);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern nint GetJoystickHandle(int index);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern void CloseJoystick(nint joystick);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern bool IsGameController(nint joystick);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern bool IsJoystickPresent(int index);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern nint OpenGameController(int index);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern void CloseGameController(nint controller);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern bool IsGameControllerAttached(nint controller);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern nint GetGameControllerJoystick(nint controller);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        private static extern nint GetGameControllerNameNative(nint controller);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        private static extern nint GetJoystickNameForGuidNative(Guid guid);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int SetHint(string hint);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern void DestroyRenderer(nint renderer);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern nint GetRendererWindow(nint renderer);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int GetWindowDisplayIndex(nint window);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int SetWindowOpacity(nint window, float opacity, uint flags);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int ShowWindow(nint window);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int HideWindow(nint window);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int RaiseWindow(nint window);

        [MethodImpl(MethodImplOptions.PreserveSig)]
        public static extern int MaximizeWindow(nint window);
    }

    /// <summary>
    /// The uint base makes each value four bytes, matching the Kind field at offset 0 of every
    /// event record. A member without an explicit value continues from the one before it, so
    /// inserting a member inside a group shifts every later member of that group.
    /// </summary>
    public enum EventType : uint
    {
        SDL_FIRSTEVENT = 0,
        /* Application events */
        SDL_QUIT = 0x100,
        /// <summary>
        /// Continues from SDL_QUIT, so SDL_APP_TERMINATING is 0x101, and SDL_APP_DIDENTERFOREGROUND
        /// ends the group at 0x106.
        /// </summary>
        SDL_APP_TERMINATING,
        SDL_APP_LOWMEMORY,
        SDL_APP_WILLENTERBACKGROUND,
        SDL_APP_DIDENTERBACKGROUND,
        SDL_APP_WILLENTERFOREGROUND,
        SDL_APP_DIDENTERFOREGROUND,

        /* Window events */
        SDL_WINDOWEVENT = 0x200,
        SDL_SYSWMEVENT,

        /* Keyboard events */
        SDL_KEYDOWN = 0x300,
        /// <summary>
        /// SDL_KEYUP is 0x301, SDL_TEXTEDITING 0x302 and SDL_TEXTINPUT 0x303.
        /// </summary>
        SDL_KEYUP,
        SDL_TEXTEDITING,
        SDL_TEXTINPUT,

        /* Mouse events */
        SDL_MOUSEMOTION = 0x400,
        /// <summary>
        /// SDL_MOUSEBUTTONDOWN is 0x401, SDL_MOUSEBUTTONUP 0x402 and SDL_MOUSEWHEEL 0x403.
        /// </summary>
        SDL_MOUSEBUTTONDOWN,
        SDL_MOUSEBUTTONUP,
        SDL_MOUSEWHEEL,

        /* Joystick events */
        SDL_JOYAXISMOTION = 0x600,
        SDL_JOYBALLMOTION,
        SDL_JOYHATMOTION,
        SDL_JOYBUTTONDOWN,
        SDL_JOYBUTTONUP,
        /// <summary>
        /// Counting from 0x600, SDL_JOYDEVICEADDED is 0x605 and SDL_JOYDEVICEREMOVED is 0x606.
        /// </summary>
        SDL_JOYDEVICEADDED,
        SDL_JOYDEVICEREMOVED,

        /* Game controller events */
        SDL_CONTROLLERAXISMOTION = 0x650,
        /// <summary>
        /// Controller codes run from 0x651 here to SDL_CONTROLLERDEVICEREMAPPED at 0x655, between
        /// the joystick group ending at 0x606 and touch at 0x700.
        /// </summary>
        SDL_CONTROLLERBUTTONDOWN,
        SDL_CONTROLLERBUTTONUP,
        SDL_CONTROLLERDEVICEADDED,
        SDL_CONTROLLERDEVICEREMOVED,
        SDL_CONTROLLERDEVICEREMAPPED,

        /* Touch events */
        SDL_FINGERDOWN = 0x700,
        /// <summary>
        /// SDL_FINGERUP is 0x701 and SDL_FINGERMOTION 0x702; the gesture group likewise runs from
        /// 0x800 to 0x802.
        /// </summary>
        SDL_FINGERUP,
        SDL_FINGERMOTION,

        /* Gesture events */
        SDL_DOLLARGESTURE = 0x800,
        SDL_DOLLARRECORD,
        SDL_MULTIGESTURE,

        /* Clipboard events */
        SDL_CLIPBOARDUPDATE = 0x900,

        /* Drag and drop events */
        SDL_DROPFILE = 0x1000,

        /* Render events */
        SDL_RENDER_TARGETS_RESET = 0x2000,

        /// <summary>
        /// SDL_USEREVENT at 0x8000 and SDL_LASTEVENT at 0xFFFF close the range; every value here
        /// fits in the low 16 bits of the 32-bit Kind.
        /// </summary>
        SDL_USEREVENT = 0x8000,

        SDL_LASTEVENT = 0xFFFF
    }
}
