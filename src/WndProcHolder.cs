internal partial class WndProcHolder { public const int KEYBOARD_OVERRUN_MAKE_CODE = 255; public const int SW_SHOWNA = 8; public const int SW_SHOWMINNOACTIVE = 7; public const int WS_OVERLAPPED = 0; public const int WS_POPUP = -2147483648; public const int WS_CHILD = 1073741824; public const int WS_MINIMIZE = 536870912; public const int WS_VISIBLE = 268435456; public const int WS_DISABLED = 134217728; public const int WS_CLIPSIBLINGS = 67108864; public const int WS_CLIPCHILDREN = 33554432; public const int WS_MAXIMIZE = 16777216; public const int WS_CAPTION = 12582912; public const int WS_BORDER = 8388608; public const int WS_DLGFRAME = 4194304; public const int WS_VSCROLL = 2097152; public const int WS_HSCROLL = 1048576; public const int WS_SYSMENU = 524288; public const int WS_THICKFRAME = 262144; public const int WS_GROUP = 131072; public const int WS_TABSTOP = 65536; public const int WS_MINIMIZEBOX = 131072; public const int WS_MAXIMIZEBOX = 65536; public const int WS_TILED = 0; public const int WS_ICONIC = 536870912; public const int WS_SIZEBOX = 262144; public const int WS_OVERLAPPEDWINDOW = 13565952; public const int WS_POPUPWINDOW = -2138570752; public const int WS_CHILDWINDOW = 1073741824; public const int WS_EX_DLGMODALFRAME = 1; public const int WS_EX_NOPARENTNOTIFY = 4; public const int WS_EX_TOPMOST = 8; public const int WS_EX_ACCEPTFILES = 16; public const int WS_EX_TRANSPARENT = 32; public const int WS_EX_MDICHILD = 64; public const int WS_EX_TOOLWINDOW = 128; public const int WS_EX_WINDOWEDGE = 256; public const int WS_EX_CLIENTEDGE = 512; public const int WS_EX_CONTEXTHELP = 1024; public const int WS_EX_RIGHT = 4096; public const int WS_EX_LEFT = 0; public const int WS_EX_RTLREADING = 8192; public const int WS_EX_LTRREADING = 0; public const int WS_EX_LEFTSCROLLBAR = 16384; public const int WS_EX_RIGHTSCROLLBAR = 0; public const int WS_EX_CONTROLPARENT = 65536; public const int WS_EX_STATICEDGE = 131072; public const int WS_EX_APPWINDOW = 262144; public const int WS_EX_OVERLAPPEDWINDOW = 768; public const int WS_EX_PALETTEWINDOW = 392; public const int WS_EX_LAYERED = 524288; public const int WS_EX_NOINHERITLAYOUT = 1048576; public const int WS_EX_LAYOUTRTL = 4194304; public const int WS_EX_NOACTIVATE = 134217728; public const int WM_CREATE = 1; public const int WM_QUIT = 18; public const int WM_COPYDATA = 74; public const int WM_USER = 1024; public const int CW_USEDEFAULT = -2147483648; public static System.IntPtr HWND_MESSAGE = new System.IntPtr(-3);

	/// <summary>
	/// The SPI_ constants are uiAction codes for the Win32 SystemParametersInfo call, typed uint to
	/// match that parameter. Being const, their values are compiled into every caller, so a changed
	/// value here only takes effect in callers that are rebuilt. In most pairs the SET code is the
	/// GET code plus one, e.g. GETBEEP 1 and SETBEEP 2.
	/// </summary>
	public const uint SPI_GETBEEP = 1u;
	public const uint SPI_SETBEEP = 2u;
	public const uint SPI_GETMOUSE = 3u;
	public const uint SPI_SETMOUSE = 4u;
	public const uint SPI_GETBORDER = 5u;
	public const uint SPI_SETBORDER = 6u;
	public const uint SPI_GETKEYBOARDSPEED = 10u;
	public const uint SPI_SETKEYBOARDSPEED = 11u;
	public const uint SPI_LANGDRIVER = 12u;
	public const uint SPI_ICONHORIZONTALSPACING = 13u;
	public const uint SPI_GETSCREENSAVETIMEOUT = 14u;
	public const uint SPI_SETSCREENSAVETIMEOUT = 15u;
	public const uint SPI_GETSCREENSAVEACTIVE = 16u;
	public const uint SPI_SETSCREENSAVEACTIVE = 17u;
	public const uint SPI_GETGRIDGRANULARITY = 18u;
	public const uint SPI_SETGRIDGRANULARITY = 19u;
	/// <summary>
	/// SPI_SETDESKWALLPAPER (20) has no GET neighbour; its reading code is SPI_GETDESKWALLPAPER,
	/// 115. So the plus-one pairing does not hold for every setting.
	/// </summary>
	public const uint SPI_SETDESKWALLPAPER = 20u;
	public const uint SPI_SETDESKPATTERN = 21u;
	public const uint SPI_GETKEYBOARDDELAY = 22u;
	public const uint SPI_SETKEYBOARDDELAY = 23u;
	public const uint SPI_ICONVERTICALSPACING = 24u;
	public const uint SPI_GETICONTITLEWRAP = 25u;
	public const uint SPI_SETICONTITLEWRAP = 26u;
	public const uint SPI_GETMENUDROPALIGNMENT = 27u;
	public const uint SPI_SETMENUDROPALIGNMENT = 28u;
	public const uint SPI_SETDOUBLECLKWIDTH = 29u;
	public const uint SPI_SETDOUBLECLKHEIGHT = 30u;
	public const uint SPI_GETICONTITLELOGFONT = 31u;
	public const uint SPI_SETDOUBLECLICKTIME = 32u;
	public const uint SPI_SETMOUSEBUTTONSWAP = 33u;
	public const uint SPI_SETICONTITLELOGFONT = 34u;
	public const uint SPI_GETFASTTASKSWITCH = 35u;
	public const uint SPI_SETFASTTASKSWITCH = 36u;
	/// <summary>
	/// The order flips here: the SET code 37 comes before the GET code 38. Deriving the
	/// drag-full-windows SET code by adding one to the GET code would give 39, not 37.
	/// </summary>
	public const uint SPI_SETDRAGFULLWINDOWS = 37u;
	public const uint SPI_GETDRAGFULLWINDOWS = 38u;
	public const uint SPI_GETNONCLIENTMETRICS = 41u;
	public const uint SPI_SETNONCLIENTMETRICS = 42u;
	public const uint SPI_GETMINIMIZEDMETRICS = 43u;
	public const uint SPI_SETMINIMIZEDMETRICS = 44u;
	public const uint SPI_GETICONMETRICS = 45u;
	public const uint SPI_SETICONMETRICS = 46u;
	public const uint SPI_SETWORKAREA = 47u;
	public const uint SPI_GETWORKAREA = 48u;
	public const uint SPI_SETPENWINDOWS = 49u;
	public const uint SPI_GETHIGHCONTRAST = 66u;
	public const uint SPI_SETHIGHCONTRAST = 67u;
	public const uint SPI_GETKEYBOARDPREF = 68u;
	public const uint SPI_SETKEYBOARDPREF = 69u;
	public const uint SPI_GETSCREENREADER = 70u;
	public const uint SPI_SETSCREENREADER = 71u;
	public const uint SPI_GETANIMATION = 72u;
	public const uint SPI_SETANIMATION = 73u;
	public const uint SPI_GETFONTSMOOTHING = 74u;
	public const uint SPI_SETFONTSMOOTHING = 75u;
	public const uint SPI_SETDRAGWIDTH = 76u;
	public const uint SPI_SETDRAGHEIGHT = 77u;
	public const uint SPI_SETHANDHELD = 78u;
	public const uint SPI_GETLOWPOWERTIMEOUT = 79u;
	public const uint SPI_GETPOWEROFFTIMEOUT = 80u;
	public const uint SPI_SETLOWPOWERTIMEOUT = 81u;
	public const uint SPI_SETPOWEROFFTIMEOUT = 82u;
	public const uint SPI_GETLOWPOWERACTIVE = 83u;
	public const uint SPI_GETPOWEROFFACTIVE = 84u;
	public const uint SPI_SETLOWPOWERACTIVE = 85u;
	public const uint SPI_SETPOWEROFFACTIVE = 86u;
	public const uint SPI_SETCURSORS = 87u;
	public const uint SPI_SETICONS = 88u;
	public const uint SPI_GETDEFAULTINPUTLANG = 89u;
	public const uint SPI_SETDEFAULTINPUTLANG = 90u;
	public const uint SPI_SETLANGTOGGLE = 91u;
	public const uint SPI_GETWINDOWSEXTENSION = 92u;
	public const uint SPI_SETMOUSETRAILS = 93u;
	public const uint SPI_GETMOUSETRAILS = 94u;
	/// <summary>
	/// SPI_SETSCREENSAVERRUNNING and SPI_SCREENSAVERRUNNING are both 97, so only one of them can
	/// appear as a case label in a single switch. The separate read code SPI_GETSCREENSAVERRUNNING
	/// is 114.
	/// </summary>
	public const uint SPI_SETSCREENSAVERRUNNING = 97u;
	public const uint SPI_SCREENSAVERRUNNING = 97u;
	/// <summary>
	/// The accessibility codes from 50 to 65 are declared after 97, so this list is not in numeric
	/// order. Find an entry by name or value, not by position.
	/// </summary>
	public const uint SPI_GETFILTERKEYS = 50u;
	public const uint SPI_SETFILTERKEYS = 51u;
	public const uint SPI_GETTOGGLEKEYS = 52u;
	public const uint SPI_SETTOGGLEKEYS = 53u;
	public const uint SPI_GETMOUSEKEYS = 54u;
	public const uint SPI_SETMOUSEKEYS = 55u;
	public const uint SPI_GETSHOWSOUNDS = 56u;
	public const uint SPI_SETSHOWSOUNDS = 57u;
	public const uint SPI_GETSTICKYKEYS = 58u;
	public const uint SPI_SETSTICKYKEYS = 59u;
	public const uint SPI_GETACCESSTIMEOUT = 60u;
	public const uint SPI_SETACCESSTIMEOUT = 61u;
	public const uint SPI_GETSERIALKEYS = 62u;
	public const uint SPI_SETSERIALKEYS = 63u;
	public const uint SPI_GETSOUNDSENTRY = 64u;
	public const uint SPI_SETSOUNDSENTRY = 65u;
	public const uint SPI_GETSNAPTODEFBUTTON = 95u;
	public const uint SPI_SETSNAPTODEFBUTTON = 96u;
	public const uint SPI_GETMOUSEHOVERWIDTH = 98u;
	public const uint SPI_SETMOUSEHOVERWIDTH = 99u;
	public const uint SPI_GETMOUSEHOVERHEIGHT = 100u;
	public const uint SPI_SETMOUSEHOVERHEIGHT = 101u;
	public const uint SPI_GETMOUSEHOVERTIME = 102u;
	public const uint SPI_SETMOUSEHOVERTIME = 103u;
	public const uint SPI_GETWHEELSCROLLLINES = 104u;
	public const uint SPI_SETWHEELSCROLLLINES = 105u;
	public const uint SPI_GETMENUSHOWDELAY = 106u;
	public const uint SPI_SETMENUSHOWDELAY = 107u;
	public const uint SPI_GETWHEELSCROLLCHARS = 108u;
	public const uint SPI_SETWHEELSCROLLCHARS = 109u;
	public const uint SPI_GETSHOWIMEUI = 110u;
	public const uint SPI_SETSHOWIMEUI = 111u;
	public const uint SPI_GETMOUSESPEED = 112u;
	public const uint SPI_SETMOUSESPEED = 113u;
	public const uint SPI_GETSCREENSAVERRUNNING = 114u;
	public const uint SPI_GETDESKWALLPAPER = 115u;
	public const uint SPI_GETAUDIODESCRIPTION = 116u;
	public const uint SPI_SETAUDIODESCRIPTION = 117u;
	public const uint SPI_GETSCREENSAVESECURE = 118u;
	public const uint SPI_SETSCREENSAVESECURE = 119u;
	public const uint SPI_GETHUNGAPPTIMEOUT = 120u;
	public const uint SPI_SETHUNGAPPTIMEOUT = 121u;
	public const uint SPI_GETWAITTOKILLTIMEOUT = 122u;
	public const uint SPI_SETWAITTOKILLTIMEOUT = 123u;
	public const uint SPI_GETWAITTOKILLSERVICETIMEOUT = 124u;
	public const uint SPI_SETWAITTOKILLSERVICETIMEOUT = 125u;
	public const uint SPI_GETMOUSEDOCKTHRESHOLD = 126u;
	public const uint SPI_SETMOUSEDOCKTHRESHOLD = 127u;
	public const uint SPI_GETPENDOCKTHRESHOLD = 128u;
	public const uint SPI_SETPENDOCKTHRESHOLD = 129u;
	public const uint SPI_GETWINARRANGING = 130u;
	public const uint SPI_SETWINARRANGING = 131u;
	public const uint SPI_GETMOUSEDRAGOUTTHRESHOLD = 132u;
	public const uint SPI_SETMOUSEDRAGOUTTHRESHOLD = 133u;
	public const uint SPI_GETPENDRAGOUTTHRESHOLD = 134u;
	public const uint SPI_SETPENDRAGOUTTHRESHOLD = 135u;
	public const uint SPI_GETMOUSESIDEMOVETHRESHOLD = 136u;
	public const uint SPI_SETMOUSESIDEMOVETHRESHOLD = 137u;
	public const uint SPI_GETPENSIDEMOVETHRESHOLD = 138u;
	public const uint SPI_SETPENSIDEMOVETHRESHOLD = 139u;
	public const uint SPI_GETDRAGFROMMAXIMIZE = 140u;
	public const uint SPI_SETDRAGFROMMAXIMIZE = 141u;
	public const uint SPI_GETSNAPSIZING = 142u;
	public const uint SPI_SETSNAPSIZING = 143u;
	public const uint SPI_GETDOCKMOVING = 144u;
	public const uint SPI_SETDOCKMOVING = 145u;
	/// <summary>
	/// From here the codes jump to a block starting at 4096. In this block each GET is even and its
	/// SET is the next odd number, e.g. ACTIVEWINDOWTRACKING is 4096 and 4097.
	/// </summary>
	public const uint SPI_GETACTIVEWINDOWTRACKING = 4096u;
	public const uint SPI_SETACTIVEWINDOWTRACKING = 4097u;
	public const uint SPI_GETMENUANIMATION = 4098u;
	public const uint SPI_SETMENUANIMATION = 4099u;
	public const uint SPI_GETCOMBOBOXANIMATION = 4100u;
	public const uint SPI_SETCOMBOBOXANIMATION = 4101u;
	public const uint SPI_GETLISTBOXSMOOTHSCROLLING = 4102u;
	public const uint SPI_SETLISTBOXSMOOTHSCROLLING = 4103u;
	public const uint SPI_GETGRADIENTCAPTIONS = 4104u;
	public const uint SPI_SETGRADIENTCAPTIONS = 4105u;
	public const uint SPI_GETKEYBOARDCUES = 4106u;
	public const uint SPI_SETKEYBOARDCUES = 4107u;
	/// <summary>
	/// SPI_GETMENUUNDERLINES and SPI_SETMENUUNDERLINES repeat the KEYBOARDCUES values, 4106 and
	/// 4107. Either name passes the same action code, and a switch can hold only one name for each
	/// value.
	/// </summary>
	public const uint SPI_GETMENUUNDERLINES = 4106u;
	public const uint SPI_SETMENUUNDERLINES = 4107u;
	public const uint SPI_GETACTIVEWNDTRKZORDER = 4108u;
	public const uint SPI_SETACTIVEWNDTRKZORDER = 4109u;
	public const uint SPI_GETHOTTRACKING = 4110u;
	public const uint SPI_SETHOTTRACKING = 4111u;
	public const uint SPI_GETMENUFADE = 4114u;
	public const uint SPI_SETMENUFADE = 4115u;
	public const uint SPI_GETSELECTIONFADE = 4116u;
	public const uint SPI_SETSELECTIONFADE = 4117u;
	public const uint SPI_GETTOOLTIPANIMATION = 4118u;
	public const uint SPI_SETTOOLTIPANIMATION = 4119u;
	public const uint SPI_GETTOOLTIPFADE = 4120u;
	public const uint SPI_SETTOOLTIPFADE = 4121u;
	public const uint SPI_GETCURSORSHADOW = 4122u;
	public const uint SPI_SETCURSORSHADOW = 4123u;
	public const uint SPI_GETMOUSESONAR = 4124u;
	public const uint SPI_SETMOUSESONAR = 4125u;
	public const uint SPI_GETMOUSECLICKLOCK = 4126u;
	public const uint SPI_SETMOUSECLICKLOCK = 4127u;
	public const uint SPI_GETMOUSEVANISH = 4128u;
	public const uint SPI_SETMOUSEVANISH = 4129u;
	public const uint SPI_GETFLATMENU = 4130u;
	public const uint SPI_SETFLATMENU = 4131u;
	public const uint SPI_GETDROPSHADOW = 4132u;
	public const uint SPI_SETDROPSHADOW = 4133u;
	public const uint SPI_GETBLOCKSENDINPUTRESETS = 4134u;
	public const uint SPI_SETBLOCKSENDINPUTRESETS = 4135u;
	public const uint SPI_GETUIEFFECTS = 4158u;
	public const uint SPI_SETUIEFFECTS = 4159u;
	public const uint SPI_GETDISABLEOVERLAPPEDCONTENT = 4160u;
	public const uint SPI_SETDISABLEOVERLAPPEDCONTENT = 4161u;
	public const uint SPI_GETCLIENTAREAANIMATION = 4162u;
	public const uint SPI_SETCLIENTAREAANIMATION = 4163u;
	public const uint SPI_GETCLEARTYPE = 4168u;
	public const uint SPI_SETCLEARTYPE = 4169u;
	public const uint SPI_GETSPEECHRECOGNITION = 4170u;
	public const uint SPI_SETSPEECHRECOGNITION = 4171u;
	/// <summary>
	/// A third block starts at 8192 and runs to 8215, with the same pattern of an even GET followed
	/// by an odd SET.
	/// </summary>
	public const uint SPI_GETFOREGROUNDLOCKTIMEOUT = 8192u;
	public const uint SPI_SETFOREGROUNDLOCKTIMEOUT = 8193u;
	public const uint SPI_GETACTIVEWNDTRKTIMEOUT = 8194u;
	public const uint SPI_SETACTIVEWNDTRKTIMEOUT = 8195u;
	public const uint SPI_GETFOREGROUNDFLASHCOUNT = 8196u;
	public const uint SPI_SETFOREGROUNDFLASHCOUNT = 8197u;
	public const uint SPI_GETCARETWIDTH = 8198u;
	public const uint SPI_SETCARETWIDTH = 8199u;
	public const uint SPI_GETMOUSECLICKLOCKTIME = 8200u;
	public const uint SPI_SETMOUSECLICKLOCKTIME = 8201u;
	public const uint SPI_GETFONTSMOOTHINGTYPE = 8202u;
	public const uint SPI_SETFONTSMOOTHINGTYPE = 8203u;
	public const uint SPI_GETFONTSMOOTHINGCONTRAST = 8204u;
	public const uint SPI_SETFONTSMOOTHINGCONTRAST = 8205u;
	public const uint SPI_GETFOCUSBORDERWIDTH = 8206u;
	public const uint SPI_SETFOCUSBORDERWIDTH = 8207u;
	public const uint SPI_GETFOCUSBORDERHEIGHT = 8208u;
	public const uint SPI_SETFOCUSBORDERHEIGHT = 8209u;
	public const uint SPI_GETFONTSMOOTHINGORIENTATION = 8210u;
	public const uint SPI_SETFONTSMOOTHINGORIENTATION = 8211u;
	public const uint SPI_GETMINIMUMHITRADIUS = 8212u;
	public const uint SPI_SETMINIMUMHITRADIUS = 8213u;
	public const uint SPI_GETMESSAGEDURATION = 8214u;
	public const uint SPI_SETMESSAGEDURATION = 8215u;
	/// <summary>
	/// ERROR_PIPE_BUSY is declared int, while the other error codes here are uint. The int result
	/// of Marshal.GetLastWin32Error compares directly with it, but comparing that result with the
	/// uint codes needs a cast.
	/// </summary>
	public const int ERROR_PIPE_BUSY = 231;
	public const uint ERROR_OPERATION_ABORTED = 995u;
	public const uint ERROR_IO_INCOMPLETE = 996u;
	public const uint ERROR_IO_PENDING = 997u;
	/// <summary>
	/// ERROR_MORE_DATA (234) and ERROR_INSUFFICIENT_BUFFER (122) report that a supplied buffer was
	/// too small. ERROR_IO_PENDING (997) and ERROR_IO_INCOMPLETE (996) mark overlapped I/O that has
	/// not finished yet, not a failed call.
	/// </summary>
	public const uint ERROR_MORE_DATA = 234u;
	/// <summary>
	/// ERROR_SUCCESS is 0, so a last-error value of zero means no failure was recorded.
	/// </summary>
	public const uint ERROR_SUCCESS = 0u;
	public const uint ERROR_INVALID_HANDLE = 6u;
	public const uint ERROR_NOT_ENOUGH_MEMORY = 8u;
	public const uint ERROR_INVALID_USER_BUFFER = 1784u;
	public const uint ERROR_NOT_ENOUGH_QUOTA = 1816u;
	public const uint ERROR_INSUFFICIENT_BUFFER = 122u;
	public const uint ERROR_HANDLE_EOF = 38u;
	/// <summary>
	/// RIM_TYPE values are the dwType field of a raw input header, which tells whether the data
	/// that follows is mouse input (0) or HID input (2).
	/// </summary>
	public const int RIM_TYPEMOUSE = 0;
	public const int RIM_TYPEHID = 2;
	/// <summary>
	/// RIM_INPUT 0 and RIM_INPUTSINK 1 are the wParam codes of a WM_INPUT message. A value of 1
	/// means the input arrived while the window was in the background, delivered through an
	/// input-sink registration.
	/// </summary>
	public const int RIM_INPUT = 0;
	public const int RIM_INPUTSINK = 1;
	/// <summary>
	/// RIDI_ values are uiCommand codes for GetRawInputDeviceInfo, selecting whether it returns the
	/// device name, a device info structure or the preparsed HID data. With RIDI_DEVICENAME the
	/// size is counted in characters; for the other two it is counted in bytes.
	/// </summary>
	public const uint RIDI_DEVICENAME = 536870919u;
	public const uint RIDI_DEVICEINFO = 536870923u;
	public const uint RIDI_PREPARSEDDATA = 536870917u;
	/// <summary>
	/// GWL_ indices are negative offsets for GetWindowLong and SetWindowLong. In a 64-bit process,
	/// pointer-sized slots such as GWL_WNDPROC, GWL_HINSTANCE and GWL_USERDATA must go through the
	/// Ptr variants of those calls, or the upper half of the value is cut off.
	/// </summary>
	public const int GWL_EXSTYLE = -20;
	public const int GWL_HINSTANCE = -6;
	public const int GWL_HWNDPARENT = -8;
	public const int GWL_ID = -12;
	public const int GWL_STYLE = -16;
	public const int GWL_USERDATA = -21;
	public const int GWL_WNDPROC = -4;
	/// <summary>
	/// The MOUSE_ values are bits of a raw mouse usFlags field. Because MOUSE_MOVE_RELATIVE is 0,
	/// test for relative motion by checking that the absolute bit is clear, not by comparing the
	/// whole field with 0. For example, flags 4 is still relative motion (4 AND 1 is 0), while
	/// flags 3 is absolute with the virtual-desktop bit set.
	/// </summary>
	public const uint MOUSE_MOVE_RELATIVE = 0u;
	public const uint MOUSE_MOVE_ABSOLUTE = 1u;
	public const uint MOUSE_VIRTUAL_DESKTOP = 2u;
	public const uint MOUSE_ATTRIBUTES_CHANGED = 4u;
	/// <summary>
	/// KEYEVENTF_ values are flags combined with OR for keybd_event or SendInput keyboard input.
	/// For example, KEYEVENTF_SCANCODE | KEYEVENTF_KEYUP gives 10 to release a key given by scan
	/// code, and adding KEYEVENTF_EXTENDEDKEY gives 11 for an extended key.
	/// </summary>
	public const uint KEYEVENTF_EXTENDEDKEY = 1u;
	public const uint KEYEVENTF_SCANCODE = 8u;
	public const uint KEYEVENTF_KEYUP = 2u;
	/// <summary>
	/// SMTO_ values are flags combined with OR for the fuFlags parameter of SendMessageTimeout.
	/// SMTO_NORMAL is 0, so it adds nothing when combined and only means none of the other bits are
	/// set. For example, SMTO_BLOCK | SMTO_ERRORONEXIT gives 33.
	/// </summary>
	public const uint SMTO_BLOCK = 1u;
	public const uint SMTO_NORMAL = 0u;
	public const uint SMTO_NOTIMEOUTIFNOTHUNG = 8u;
	public const uint SMTO_ERRORONEXIT = 32u;

	/// <summary>
	/// The SM_ indices for GetSystemMetrics are static int fields, not const. Their values are read
	/// at run time, other code can reassign them, and they cannot serve as case labels or attribute
	/// arguments.
	/// </summary>
	public static int SM_ARRANGE = 56;

	public static int SM_CLEANBOOT = 67;

	public static int SM_CMONITORS = 80;

	public static int SM_CMOUSEBUTTONS = 43;

	/// <summary>
	/// SM_CONVERTIBLESLATEMODE (8195), SM_REMOTECONTROL and SM_SYSTEMDOCKED sit in a separate index
	/// range above 8192, apart from the low run of indices.
	/// </summary>
	public static int SM_CONVERTIBLESLATEMODE = 8195;

	public static int SM_CXCURSOR = 13;

	public static int SM_CXDOUBLECLK = 36;

	public static int SM_CXDRAG = 68;

	public static int SM_CXEDGE = 45;

	public static int SM_CXFOCUSBORDER = 83;

	public static int SM_CXFRAME = 32;

	public static int SM_CXFULLSCREEN = 16;

	public static int SM_CXHSCROLL = 21;

	public static int SM_CXHTHUMB = 10;

	public static int SM_CXICON = 11;

	public static int SM_CXICONSPACING = 38;

	public static int SM_CXMAXIMIZED = 61;

	public static int SM_CXMAXTRACK = 59;

	public static int SM_CXMENUCHECK = 71;

	public static int SM_CXMENUSIZE = 54;

	public static int SM_CXMIN = 28;

	public static int SM_CXMINIMIZED = 57;

	public static int SM_CXMINSPACING = 47;

	public static int SM_CXMINTRACK = 34;

	public static int SM_CXPADDEDBORDER = 92;

	public static int SM_CXSIZE = 30;

	/// <summary>
	/// SM_CXSIZEFRAME takes its value from WS_EX_TRANSPARENT, 32. Only the number is shared, so
	/// changing that style constant would also move this metric index. The value 32 equals
	/// SM_CXFRAME, so both names query the same metric.
	/// </summary>
	public static int SM_CXSIZEFRAME = WS_EX_TRANSPARENT;

	public static int SM_CXSMICON = 49;

	public static int SM_CXSMSIZE = 52;

	public static int SM_CXVIRTUALSCREEN = 78;

	public static int SM_CYCURSOR = 14;

	public static int SM_CYDOUBLECLK = 37;

	public static int SM_CYDRAG = 69;

	public static int SM_CYEDGE = 46;

	public static int SM_CYFOCUSBORDER = 84;

	public static int SM_CYFRAME = 33;

	public static int SM_CYFULLSCREEN = 17;

	public static int SM_CYICON = 12;

	public static int SM_CYICONSPACING = 39;

	/// <summary>
	/// SM_CYKANJIWINDOW takes WM_QUIT's value, 18. Editing WM_QUIT would change which metric this
	/// field reads.
	/// </summary>
	public static int SM_CYKANJIWINDOW = WM_QUIT;

	public static int SM_CYMAXIMIZED = 62;

	public static int SM_CYMAXTRACK = 60;

	public static int SM_CYMENU = 15;

	public static int SM_CYMENUCHECK = 72;

	public static int SM_CYMENUSIZE = 55;

	public static int SM_CYMIN = 29;

	public static int SM_CYMINIMIZED = 58;

	public static int SM_CYMINSPACING = 48;

	public static int SM_CYMINTRACK = 35;

	public static int SM_CYSIZE = 31;

	/// <summary>
	/// SM_CYSIZEFRAME is 33, the same index as SM_CYFRAME, so both names return the same value.
	/// </summary>
	public static int SM_CYSIZEFRAME = 33;

	public static int SM_CYSMCAPTION = 51;

	public static int SM_CYSMICON = 50;

	public static int SM_CYSMSIZE = 53;

	public static int SM_CYVIRTUALSCREEN = 79;

	public static int SM_CYVSCROLL = 20;

	public static int SM_DBCSENABLED = 42;

	public static int SM_DEBUG = 22;

	public static int SM_DIGITIZER = 94;

	public static int SM_IMMENABLED = 82;

	public static int SM_MAXIMUMTOUCHES = 95;

	public static int SM_MEDIACENTER = 87;

	public static int SM_MENUDROPALIGNMENT = 40;

	/// <summary>
	/// SM_MIDEASTENABLED is set from WM_COPYDATA, 74. That message code only supplies the number
	/// here.
	/// </summary>
	public static int SM_MIDEASTENABLED = WM_COPYDATA;

	public static int SM_MOUSEPRESENT = 19;

	public static int SM_MOUSEHORIZONTALWHEELPRESENT = 91;

	public static int SM_MOUSEWHEELPRESENT = 75;

	public static int SM_NETWORK = 63;

	public static int SM_PENWINDOWS = 41;

	public static int SM_REMOTECONTROL = 8193;

	/// <summary>
	/// SM_REMOTESESSION is set from WS_EX_RIGHT, 4096. GetSystemMetrics returns nonzero for this
	/// index when the process runs in a remote desktop session.
	/// </summary>
	public static int SM_REMOTESESSION = WS_EX_RIGHT;

	public static int SM_SAMEDISPLAYFORMAT = 81;

	public static int SM_SECURE = 44;

	public static int SM_SERVERR2 = 89;

	public static int SM_SHOWSOUNDS = 70;

	/// <summary>
	/// SM_SHUTTINGDOWN is set from WS_EX_RTLREADING, 8192. That places it at the start of the high
	/// index range, next to SM_REMOTECONTROL at 8193.
	/// </summary>
	public static int SM_SHUTTINGDOWN = WS_EX_RTLREADING;

	public static int SM_SLOWMACHINE = 73;

	public static int SM_STARTER = 88;

	public static int SM_SWAPBUTTON = 23;

	public static int SM_SYSTEMDOCKED = 8196;

	public static int SM_TABLETPC = 86;

	/// <summary>
	/// SM_XVIRTUALSCREEN and SM_YVIRTUALSCREEN give the origin of the virtual screen. They can be
	/// negative when a monitor sits left of or above the primary one, so add SM_CXVIRTUALSCREEN to
	/// the x origin to get the right edge rather than using the width alone.
	/// </summary>
	public static int SM_XVIRTUALSCREEN = 76;

	public static int SM_YVIRTUALSCREEN = 77;

	/// <summary>
	/// MAPVK_ values are uMapType codes for MapVirtualKey. Code 0 maps a virtual-key code to a scan
	/// code, 1 maps a scan code to a virtual-key code without telling left and right keys apart, 3
	/// does the same with that distinction, and 2 maps a virtual-key code to an unshifted
	/// character.
	/// </summary>
	public static uint MAPVK_VK_TO_CHAR = 2u;

	public static uint MAPVK_VK_TO_VSC = 0u;

	public static uint MAPVK_VSC_TO_VK = 1u;

	public static uint MAPVK_VSC_TO_VK_EX = 3u;

	/// <summary>
	/// The public parameterless constructor does nothing. Every member shown is const or static and
	/// is reached through the type name, so an instance holds no state from them.
	/// </summary>
	public WndProcHolder() { }

	/// <summary>
	/// ReservedValues groups four int constants under a nested static class, reached as
	/// WndProcHolder.ReservedValues.ValueA and so on, and it cannot be instantiated. Being const,
	/// the values are compiled into each caller.
	/// </summary>
	public static class ReservedValues
	{
		public const int ValueA = 2;

		/// <summary>
		/// ValueB is 0, the default of an int, so an int field that was never assigned holds the
		/// same value as this constant.
		/// </summary>
		public const int ValueB = 0;

		public const int ValueC = 11;

		public const int ValueD = 721342;
	}
}
