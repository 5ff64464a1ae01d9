/*
 * Collects Windows API numbers in one internal class so callers can name window styles, extended
 * styles, SystemParametersInfo action codes, GetWindowLong indexes, GetSystemMetrics indexes and
 * Win32 error codes instead of writing raw numbers. Most members are compile-time constants, which
 * the compiler copies into each caller. The invalid handle, the offsets, the SM_ indexes and the
 * mode values are static fields that the static constructor fills before their first use. A few of
 * those static values are taken from other members of the class, so editing those members also
 * moves them. The nested LimitValues class holds four more constants of its own.
 */
using System;

internal class Win32Constants {
    /// <summary>
    /// 255 has all eight low bits set, matching ByteBitCount. ByteHighBit 7 is the zero-based index
    /// of the top bit of a byte, so 1 &lt;&lt; ByteHighBit gives 128.
    /// </summary>
    public const int ByteMask = 255;
    public const int ByteBitCount = 8;
    public const int ByteHighBit = 7;
    /// <summary>
    /// WS_OVERLAPPED and WS_TILED are 0, so OR-ing them into a style adds no bit, and a test such
    /// as (style &amp; WS_OVERLAPPED) != 0 is always false.
    /// </summary>
    public const int WS_OVERLAPPED = 0;
    /// <summary>
    /// The top bit 0x80000000 does not fit a positive int, so it appears as int.MinValue.
    /// unchecked((uint)WS_POPUP) gives 2147483648 when an unsigned style is needed.
    /// </summary>
    public const int WS_POPUP = -2147483648;
    public const int WS_CHILD = 1073741824;
    public const int WS_MINIMIZE = 536870912;
    public const int WS_VISIBLE = 268435456;
    public const int WS_DISABLED = 134217728;
    public const int WS_CLIPSIBLINGS = 67108864;
    public const int WS_CLIPCHILDREN = 33554432;
    public const int WS_MAXIMIZE = 16777216;
    /// <summary>
    /// WS_CAPTION is two bits, WS_BORDER | WS_DLGFRAME: 8388608 + 4194304 = 12582912. A caption
    /// test therefore needs (style &amp; WS_CAPTION) == WS_CAPTION, because a non-zero result alone
    /// may mean only a border.
    /// </summary>
    public const int WS_CAPTION = 12582912;
    public const int WS_BORDER = 8388608;
    public const int WS_DLGFRAME = 4194304;
    public const int WS_VSCROLL = 2097152;
    public const int WS_HSCROLL = 1048576;
    public const int WS_SYSMENU = 524288;
    public const int WS_THICKFRAME = 262144;
    /// <summary>
    /// WS_GROUP equals WS_MINIMIZEBOX (131072), and WS_TABSTOP equals WS_MAXIMIZEBOX (65536). A
    /// style value alone cannot tell these pairs apart; what the bit means depends on the kind of
    /// window it is applied to.
    /// </summary>
    public const int WS_GROUP = 131072;
    public const int WS_TABSTOP = 65536;
    public const int WS_MINIMIZEBOX = 131072;
    public const int WS_MAXIMIZEBOX = 65536;
    /// <summary>
    /// WS_TILED, WS_ICONIC, WS_SIZEBOX and WS_CHILDWINDOW repeat the values of WS_OVERLAPPED,
    /// WS_MINIMIZE, WS_THICKFRAME and WS_CHILD.
    /// </summary>
    public const int WS_TILED = 0;
    public const int WS_ICONIC = 536870912;
    public const int WS_SIZEBOX = 262144;
    /// <summary>
    /// 13565952 = WS_CAPTION 12582912 + WS_SYSMENU 524288 + WS_THICKFRAME 262144 + WS_MINIMIZEBOX
    /// 131072 + WS_MAXIMIZEBOX 65536.
    /// </summary>
    public const int WS_OVERLAPPEDWINDOW = 13565952;
    /// <summary>
    /// -2138570752 = WS_POPUP -2147483648 + WS_BORDER 8388608 + WS_SYSMENU 524288. It is negative
    /// only because it includes the WS_POPUP top bit.
    /// </summary>
    public const int WS_POPUPWINDOW = -2138570752;
    public const int WS_CHILDWINDOW = 1073741824;
    /// <summary>
    /// Extended styles live in a separate value, the one read with GWL_EXSTYLE, so their bits may
    /// equal WS_ bits without conflict. For example, WS_EX_CONTROLPARENT and WS_TABSTOP are both
    /// 65536.
    /// </summary>
    public const int WS_EX_DLGMODALFRAME = 1;
    public const int WS_EX_NOPARENTNOTIFY = 4;
    public const int WS_EX_TOPMOST = 8;
    public const int WS_EX_ACCEPTFILES = 16;
    public const int WS_EX_TRANSPARENT = 32;
    public const int WS_EX_MDICHILD = 64;
    public const int WS_EX_TOOLWINDOW = 128;
    public const int WS_EX_WINDOWEDGE = 256;
    public const int WS_EX_CLIENTEDGE = 512;
    public const int WS_EX_CONTEXTHELP = 1024;
    public const int WS_EX_RIGHT = 4096;
    /// <summary>
    /// WS_EX_LEFT, WS_EX_LTRREADING and WS_EX_RIGHTSCROLLBAR are 0. They name the unset side of
    /// WS_EX_RIGHT, WS_EX_RTLREADING and WS_EX_LEFTSCROLLBAR, so a bit test cannot detect them.
    /// </summary>
    public const int WS_EX_LEFT = 0;
    public const int WS_EX_RTLREADING = 8192;
    public const int WS_EX_LTRREADING = 0;
    public const int WS_EX_LEFTSCROLLBAR = 16384;
    public const int WS_EX_RIGHTSCROLLBAR = 0;
    public const int WS_EX_CONTROLPARENT = 65536;
    public const int WS_EX_STATICEDGE = 131072;
    public const int WS_EX_APPWINDOW = 262144;
    /// <summary>
    /// 768 = WS_EX_WINDOWEDGE 256 + WS_EX_CLIENTEDGE 512.
    /// </summary>
    public const int WS_EX_OVERLAPPEDWINDOW = 768;
    /// <summary>
    /// 392 = WS_EX_WINDOWEDGE 256 + WS_EX_TOOLWINDOW 128 + WS_EX_TOPMOST 8.
    /// </summary>
    public const int WS_EX_PALETTEWINDOW = 392;
    public const int WS_EX_LAYERED = 524288;
    public const int WS_EX_NOINHERITLAYOUT = 1048576;
    public const int WS_EX_LAYOUTRTL = 4194304;
    public const int WS_EX_NOACTIVATE = 134217728;
    public const int UnitValue = 1;
    /// <summary>
    /// The static constructor copies this value into SM_CYKANJIWINDOW, and MidEastMetric into
    /// SM_MIDEASTENABLED. Editing either constant therefore changes the metric index those fields
    /// query.
    /// </summary>
    public const int KanjiWindowMetric = 18;
    public const int MidEastMetric = 74;
    /// <summary>
    /// Window messages numbered from WM_USER upward are free for a window class's own use, so
    /// private messages are written as WM_USER + n, e.g. WM_USER + 1 = 1025.
    /// </summary>
    public const int WM_USER = 1024;
    /// <summary>
    /// Has the same bit pattern as WS_POPUP. It is passed as a position or size argument of window
    /// creation to let the system choose that value.
    /// </summary>
    public const int CW_USEDEFAULT = -2147483648;
    /// <summary>
    /// These are SystemParametersInfo action codes, typed uint to match that function's action
    /// parameter. Below 4096, most GET/SET pairs are adjacent but not in a fixed order:
    /// SPI_SETDRAGFULLWINDOWS 37 comes before its GET at 38, and SPI_SETWORKAREA 47 before
    /// SPI_GETWORKAREA 48. A SET code can't be found by adding 1 to a GET code in this range.
    /// </summary>
    public const uint SPI_GETBEEP = 1;
    public const uint SPI_SETBEEP = 2;
    public const uint SPI_GETMOUSE = 3;
    public const uint SPI_SETMOUSE = 4;
    public const uint SPI_GETBORDER = 5;
    public const uint SPI_SETBORDER = 6;
    public const uint SPI_GETKEYBOARDSPEED = 10;
    public const uint SPI_SETKEYBOARDSPEED = 11;
    public const uint SPI_LANGDRIVER = 12;
    public const uint SPI_ICONHORIZONTALSPACING = 13;
    public const uint SPI_GETSCREENSAVETIMEOUT = 14;
    public const uint SPI_SETSCREENSAVETIMEOUT = 15;
    public const uint SPI_GETSCREENSAVEACTIVE = 16;
    public const uint SPI_SETSCREENSAVEACTIVE = 17;
    public const uint SPI_GETGRIDGRANULARITY = 18;
    public const uint SPI_SETGRIDGRANULARITY = 19;
    public const uint SPI_SETDESKWALLPAPER = 20;
    public const uint SPI_SETDESKPATTERN = 21;
    public const uint SPI_GETKEYBOARDDELAY = 22;
    public const uint SPI_SETKEYBOARDDELAY = 23;
    public const uint SPI_ICONVERTICALSPACING = 24;
    public const uint SPI_GETICONTITLEWRAP = 25;
    public const uint SPI_SETICONTITLEWRAP = 26;
    public const uint SPI_GETMENUDROPALIGNMENT = 27;
    public const uint SPI_SETMENUDROPALIGNMENT = 28;
    public const uint SPI_SETDOUBLECLKWIDTH = 29;
    public const uint SPI_SETDOUBLECLKHEIGHT = 30;
    public const uint SPI_GETICONTITLELOGFONT = 31;
    public const uint SPI_SETDOUBLECLICKTIME = 32;
    public const uint SPI_SETMOUSEBUTTONSWAP = 33;
    public const uint SPI_SETICONTITLELOGFONT = 34;
    public const uint SPI_GETFASTTASKSWITCH = 35;
    public const uint SPI_SETFASTTASKSWITCH = 36;
    public const uint SPI_SETDRAGFULLWINDOWS = 37;
    public const uint SPI_GETDRAGFULLWINDOWS = 38;
    public const uint SPI_GETNONCLIENTMETRICS = 41;
    public const uint SPI_SETNONCLIENTMETRICS = 42;
    public const uint SPI_GETMINIMIZEDMETRICS = 43;
    public const uint SPI_SETMINIMIZEDMETRICS = 44;
    public const uint SPI_GETICONMETRICS = 45;
    public const uint SPI_SETICONMETRICS = 46;
    public const uint SPI_SETWORKAREA = 47;
    public const uint SPI_GETWORKAREA = 48;
    public const uint SPI_SETPENWINDOWS = 49;
    public const uint SPI_GETHIGHCONTRAST = 66;
    public const uint SPI_SETHIGHCONTRAST = 67;
    public const uint SPI_GETKEYBOARDPREF = 68;
    public const uint SPI_SETKEYBOARDPREF = 69;
    public const uint SPI_GETSCREENREADER = 70;
    public const uint SPI_SETSCREENREADER = 71;
    public const uint SPI_GETANIMATION = 72;
    public const uint SPI_SETANIMATION = 73;
    public const uint SPI_GETFONTSMOOTHING = 74;
    public const uint SPI_SETFONTSMOOTHING = 75;
    public const uint SPI_SETDRAGWIDTH = 76;
    public const uint SPI_SETDRAGHEIGHT = 77;
    public const uint SPI_SETHANDHELD = 78;
    public const uint SPI_GETLOWPOWERTIMEOUT = 79;
    public const uint SPI_GETPOWEROFFTIMEOUT = 80;
    public const uint SPI_SETLOWPOWERTIMEOUT = 81;
    public const uint SPI_SETPOWEROFFTIMEOUT = 82;
    public const uint SPI_GETLOWPOWERACTIVE = 83;
    public const uint SPI_GETPOWEROFFACTIVE = 84;
    public const uint SPI_SETLOWPOWERACTIVE = 85;
    public const uint SPI_SETPOWEROFFACTIVE = 86;
    public const uint SPI_SETCURSORS = 87;
    public const uint SPI_SETICONS = 88;
    public const uint SPI_GETDEFAULTINPUTLANG = 89;
    public const uint SPI_SETDEFAULTINPUTLANG = 90;
    public const uint SPI_SETLANGTOGGLE = 91;
    public const uint SPI_GETWINDOWSEXTENSION = 92;
    public const uint SPI_SETMOUSETRAILS = 93;
    public const uint SPI_GETMOUSETRAILS = 94;
    /// <summary>
    /// SPI_SETSCREENSAVERRUNNING and SPI_SCREENSAVERRUNNING share 97, while
    /// SPI_GETSCREENSAVERRUNNING sits apart at 114.
    /// </summary>
    public const uint SPI_SETSCREENSAVERRUNNING = 97;
    public const uint SPI_SCREENSAVERRUNNING = 97;
    /// <summary>
    /// Declaration order is not numeric order: this block of 50 through 65 follows codes up to 97.
    /// Look codes up by value, not by position.
    /// </summary>
    public const uint SPI_GETFILTERKEYS = 50;
    public const uint SPI_SETFILTERKEYS = 51;
    public const uint SPI_GETTOGGLEKEYS = 52;
    public const uint SPI_SETTOGGLEKEYS = 53;
    public const uint SPI_GETMOUSEKEYS = 54;
    public const uint SPI_SETMOUSEKEYS = 55;
    public const uint SPI_GETSHOWSOUNDS = 56;
    public const uint SPI_SETSHOWSOUNDS = 57;
    public const uint SPI_GETSTICKYKEYS = 58;
    public const uint SPI_SETSTICKYKEYS = 59;
    public const uint SPI_GETACCESSTIMEOUT = 60;
    public const uint SPI_SETACCESSTIMEOUT = 61;
    public const uint SPI_GETSERIALKEYS = 62;
    public const uint SPI_SETSERIALKEYS = 63;
    public const uint SPI_GETSOUNDSENTRY = 64;
    public const uint SPI_SETSOUNDSENTRY = 65;
    public const uint SPI_GETSNAPTODEFBUTTON = 95;
    public const uint SPI_SETSNAPTODEFBUTTON = 96;
    public const uint SPI_GETMOUSEHOVERWIDTH = 98;
    public const uint SPI_SETMOUSEHOVERWIDTH = 99;
    public const uint SPI_GETMOUSEHOVERHEIGHT = 100;
    public const uint SPI_SETMOUSEHOVERHEIGHT = 101;
    public const uint SPI_GETMOUSEHOVERTIME = 102;
    public const uint SPI_SETMOUSEHOVERTIME = 103;
    public const uint SPI_GETWHEELSCROLLLINES = 104;
    public const uint SPI_SETWHEELSCROLLLINES = 105;
    public const uint SPI_GETMENUSHOWDELAY = 106;
    public const uint SPI_SETMENUSHOWDELAY = 107;
    public const uint SPI_GETWHEELSCROLLCHARS = 108;
    public const uint SPI_SETWHEELSCROLLCHARS = 109;
    public const uint SPI_GETSHOWIMEUI = 110;
    public const uint SPI_SETSHOWIMEUI = 111;
    public const uint SPI_GETMOUSESPEED = 112;
    public const uint SPI_SETMOUSESPEED = 113;
    public const uint SPI_GETSCREENSAVERRUNNING = 114;
    public const uint SPI_GETDESKWALLPAPER = 115;
    public const uint SPI_GETAUDIODESCRIPTION = 116;
    public const uint SPI_SETAUDIODESCRIPTION = 117;
    public const uint SPI_GETSCREENSAVESECURE = 118;
    public const uint SPI_SETSCREENSAVESECURE = 119;
    public const uint SPI_GETHUNGAPPTIMEOUT = 120;
    public const uint SPI_SETHUNGAPPTIMEOUT = 121;
    public const uint SPI_GETWAITTOKILLTIMEOUT = 122;
    public const uint SPI_SETWAITTOKILLTIMEOUT = 123;
    public const uint SPI_GETWAITTOKILLSERVICETIMEOUT = 124;
    public const uint SPI_SETWAITTOKILLSERVICETIMEOUT = 125;
    public const uint SPI_GETMOUSEDOCKTHRESHOLD = 126;
    public const uint SPI_SETMOUSEDOCKTHRESHOLD = 127;
    public const uint SPI_GETPENDOCKTHRESHOLD = 128;
    public const uint SPI_SETPENDOCKTHRESHOLD = 129;
    public const uint SPI_GETWINARRANGING = 130;
    public const uint SPI_SETWINARRANGING = 131;
    public const uint SPI_GETMOUSEDRAGOUTTHRESHOLD = 132;
    public const uint SPI_SETMOUSEDRAGOUTTHRESHOLD = 133;
    public const uint SPI_GETPENDRAGOUTTHRESHOLD = 134;
    public const uint SPI_SETPENDRAGOUTTHRESHOLD = 135;
    public const uint SPI_GETMOUSESIDEMOVETHRESHOLD = 136;
    public const uint SPI_SETMOUSESIDEMOVETHRESHOLD = 137;
    public const uint SPI_GETPENSIDEMOVETHRESHOLD = 138;
    public const uint SPI_SETPENSIDEMOVETHRESHOLD = 139;
    public const uint SPI_GETDRAGFROMMAXIMIZE = 140;
    public const uint SPI_SETDRAGFROMMAXIMIZE = 141;
    public const uint SPI_GETSNAPSIZING = 142;
    public const uint SPI_SETSNAPSIZING = 143;
    public const uint SPI_GETDOCKMOVING = 144;
    public const uint SPI_SETDOCKMOVING = 145;
    /// <summary>
    /// From 4096, each GET code is even and its SET code is the next odd number, e.g. 4096 and
    /// 4097. So SET = GET + 1 holds throughout this block, and again in the block from 8192.
    /// </summary>
    public const uint SPI_GETACTIVEWINDOWTRACKING = 4096;
    public const uint SPI_SETACTIVEWINDOWTRACKING = 4097;
    public const uint SPI_GETMENUANIMATION = 4098;
    public const uint SPI_SETMENUANIMATION = 4099;
    public const uint SPI_GETCOMBOBOXANIMATION = 4100;
    public const uint SPI_SETCOMBOBOXANIMATION = 4101;
    public const uint SPI_GETLISTBOXSMOOTHSCROLLING = 4102;
    public const uint SPI_SETLISTBOXSMOOTHSCROLLING = 4103;
    public const uint SPI_GETGRADIENTCAPTIONS = 4104;
    public const uint SPI_SETGRADIENTCAPTIONS = 4105;
    public const uint SPI_GETKEYBOARDCUES = 4106;
    public const uint SPI_SETKEYBOARDCUES = 4107;
    /// <summary>
    /// SPI_GETMENUUNDERLINES and SPI_SETMENUUNDERLINES reuse 4106 and 4107 from the keyboard-cue
    /// pair, so either name selects the same action.
    /// </summary>
    public const uint SPI_GETMENUUNDERLINES = 4106;
    public const uint SPI_SETMENUUNDERLINES = 4107;
    public const uint SPI_GETACTIVEWNDTRKZORDER = 4108;
    public const uint SPI_SETACTIVEWNDTRKZORDER = 4109;
    public const uint SPI_GETHOTTRACKING = 4110;
    public const uint SPI_SETHOTTRACKING = 4111;
    public const uint SPI_GETMENUFADE = 4114;
    public const uint SPI_SETMENUFADE = 4115;
    public const uint SPI_GETSELECTIONFADE = 4116;
    public const uint SPI_SETSELECTIONFADE = 4117;
    public const uint SPI_GETTOOLTIPANIMATION = 4118;
    public const uint SPI_SETTOOLTIPANIMATION = 4119;
    public const uint SPI_GETTOOLTIPFADE = 4120;
    public const uint SPI_SETTOOLTIPFADE = 4121;
    public const uint SPI_GETCURSORSHADOW = 4122;
    public const uint SPI_SETCURSORSHADOW = 4123;
    public const uint SPI_GETMOUSESONAR = 4124;
    public const uint SPI_SETMOUSESONAR = 4125;
    public const uint SPI_GETMOUSECLICKLOCK = 4126;
    public const uint SPI_SETMOUSECLICKLOCK = 4127;
    public const uint SPI_GETMOUSEVANISH = 4128;
    public const uint SPI_SETMOUSEVANISH = 4129;
    public const uint SPI_GETFLATMENU = 4130;
    public const uint SPI_SETFLATMENU = 4131;
    public const uint SPI_GETDROPSHADOW = 4132;
    public const uint SPI_SETDROPSHADOW = 4133;
    public const uint SPI_GETBLOCKSENDINPUTRESETS = 4134;
    public const uint SPI_SETBLOCKSENDINPUTRESETS = 4135;
    public const uint SPI_GETUIEFFECTS = 4158;
    public const uint SPI_SETUIEFFECTS = 4159;
    public const uint SPI_GETDISABLEOVERLAPPEDCONTENT = 4160;
    public const uint SPI_SETDISABLEOVERLAPPEDCONTENT = 4161;
    public const uint SPI_GETCLIENTAREAANIMATION = 4162;
    public const uint SPI_SETCLIENTAREAANIMATION = 4163;
    public const uint SPI_GETCLEARTYPE = 4168;
    public const uint SPI_SETCLEARTYPE = 4169;
    public const uint SPI_GETSPEECHRECOGNITION = 4170;
    public const uint SPI_SETSPEECHRECOGNITION = 4171;
    public const uint SPI_GETFOREGROUNDLOCKTIMEOUT = 8192;
    public const uint SPI_SETFOREGROUNDLOCKTIMEOUT = 8193;
    public const uint SPI_GETACTIVEWNDTRKTIMEOUT = 8194;
    public const uint SPI_SETACTIVEWNDTRKTIMEOUT = 8195;
    public const uint SPI_GETFOREGROUNDFLASHCOUNT = 8196;
    public const uint SPI_SETFOREGROUNDFLASHCOUNT = 8197;
    public const uint SPI_GETCARETWIDTH = 8198;
    public const uint SPI_SETCARETWIDTH = 8199;
    public const uint SPI_GETMOUSECLICKLOCKTIME = 8200;
    public const uint SPI_SETMOUSECLICKLOCKTIME = 8201;
    public const uint SPI_GETFONTSMOOTHINGTYPE = 8202;
    public const uint SPI_SETFONTSMOOTHINGTYPE = 8203;
    public const uint SPI_GETFONTSMOOTHINGCONTRAST = 8204;
    public const uint SPI_SETFONTSMOOTHINGCONTRAST = 8205;
    public const uint SPI_GETFOCUSBORDERWIDTH = 8206;
    public const uint SPI_SETFOCUSBORDERWIDTH = 8207;
    public const uint SPI_GETFOCUSBORDERHEIGHT = 8208;
    public const uint SPI_SETFOCUSBORDERHEIGHT = 8209;
    public const uint SPI_GETFONTSMOOTHINGORIENTATION = 8210;
    public const uint SPI_SETFONTSMOOTHINGORIENTATION = 8211;
    public const uint SPI_GETMINIMUMHITRADIUS = 8212;
    public const uint SPI_SETMINIMUMHITRADIUS = 8213;
    public const uint SPI_GETMESSAGEDURATION = 8214;
    public const uint SPI_SETMESSAGEDURATION = 8215;
    /// <summary>
    /// Declared int while the other error codes are uint. Comparing a uint code with an int error
    /// value still compiles, because C# widens both sides to long; e.g. 997 == 997L.
    /// </summary>
    public const int ERROR_PIPE_BUSY = 231;
    public const uint ERROR_OPERATION_ABORTED = 995;
    public const uint ERROR_IO_INCOMPLETE = 996;
    /// <summary>
    /// ERROR_IO_PENDING reports that an overlapped operation has started and will finish later, and
    /// ERROR_MORE_DATA that more data remains than was returned. Callers treat both as steps to
    /// continue, not as final failures.
    /// </summary>
    public const uint ERROR_IO_PENDING = 997;
    public const uint ERROR_MORE_DATA = 234;
    public const uint ERROR_SUCCESS = 0;
    public const uint ERROR_INVALID_HANDLE = 6;
    public const uint ERROR_NOT_ENOUGH_MEMORY = 8;
    public const uint ERROR_INVALID_USER_BUFFER = 1784;
    public const uint ERROR_NOT_ENOUGH_QUOTA = 1816;
    public const uint ERROR_INSUFFICIENT_BUFFER = 122;
    public const uint ERROR_HANDLE_EOF = 38;
    /// <summary>
    /// SelectorZeroA and SelectorZeroB both hold 0, so a run-time value cannot show which of the
    /// two names was meant.
    /// </summary>
    public const int SelectorZeroA = 0;
    public const int SelectorTwo = 2;
    public const int SelectorZeroB = 0;
    public const int SelectorOne = 1;
    /// <summary>
    /// Each is 536870912 plus the number in its name, e.g. CustomCode7 = 536870912 + 7 = 536870919.
    /// </summary>
    public const uint CustomCode7 = 536870919;
    public const uint CustomCode11 = 536870923;
    public const uint CustomCode5 = 536870917;
    /// <summary>
    /// Indexes for GetWindowLong and SetWindowLong are negative, so they never clash with the
    /// non-negative byte offsets into a window's extra memory. GWL_STYLE -16 reads the WS_ bits and
    /// GWL_EXSTYLE -20 the WS_EX_ bits.
    /// </summary>
    public const int GWL_EXSTYLE = -20;
    public const int GWL_HINSTANCE = -6;
    public const int GWL_HWNDPARENT = -8;
    public const int GWL_ID = -12;
    public const int GWL_STYLE = -16;
    public const int GWL_USERDATA = -21;
    public const int GWL_WNDPROC = -4;
    /// <summary>
    /// Each nonzero BitFlag is a distinct single bit, so any mix of them ORs to a unique value from
    /// 0 to 7, e.g. BitFlag1 | BitFlag4 = 5.
    /// </summary>
    public const uint BitFlagNone = 0;
    public const uint BitFlag1 = 1;
    public const uint BitFlag2 = 2;
    public const uint BitFlag4 = 4;
    /// <summary>
    /// OptionFlag1A and OptionFlag1B are both 1, and OptionFlag8A and OptionFlag8B are both 8, so a
    /// bit test cannot tell which name of a pair was used.
    /// </summary>
    public const uint OptionFlag1A = 1;
    public const uint OptionFlag8A = 8;
    public const uint OptionFlag2 = 2;
    public const uint OptionFlag1B = 1;
    public const uint OptionFlag0 = 0;
    public const uint OptionFlag8B = 8;
    public const uint OptionFlag32 = 32;
    /// <summary>
    /// Some Win32 calls signal a failed handle with -1 while others return zero, so which value to
    /// compare against depends on the call being checked.
    /// </summary>
    public static IntPtr InvalidHandle;
    /// <summary>
    /// These are static fields rather than const. Their values are read at run time, and they
    /// cannot appear where C# needs a constant expression, such as a case label or an attribute
    /// argument.
    /// </summary>
    public static int Offset1;
    public static int Offset2;
    public static int Offset3;
    public static int Offset4;
    /// <summary>
    /// Index arguments for GetSystemMetrics; CX names ask for a horizontal size and CY names for a
    /// vertical one.
    /// </summary>
    public static int SM_CONVERTIBLESLATEMODE;
    public static int Offset5;
    public static int SM_CXDOUBLECLK;
    public static int SM_CXDRAG;
    public static int SM_CXEDGE;
    public static int SM_CXFOCUSBORDER;
    public static int SM_CXFRAME;
    public static int SM_CXFULLSCREEN;
    public static int SM_CXHSCROLL;
    public static int SM_CXHTHUMB;
    public static int SM_CXICON;
    public static int SM_CXICONSPACING;
    public static int SM_CXMAXIMIZED;
    public static int SM_CXMAXTRACK;
    public static int SM_CXMENUCHECK;
    public static int SM_CXMENUSIZE;
    public static int SM_CXMIN;
    public static int SM_CXMINIMIZED;
    public static int SM_CXMINSPACING;
    public static int SM_CXMINTRACK;
    public static int SM_CXPADDEDBORDER;
    public static int SM_CXSIZE;
    public static int SM_CXSIZEFRAME;
    public static int SM_CXSMICON;
    public static int SM_CXSMSIZE;
    public static int SM_CXVIRTUALSCREEN;
    public static int SM_CYCURSOR;
    public static int SM_CYDOUBLECLK;
    public static int SM_CYDRAG;
    public static int SM_CYEDGE;
    public static int SM_CYFOCUSBORDER;
    public static int SM_CYFRAME;
    public static int SM_CYFULLSCREEN;
    public static int SM_CYICON;
    public static int SM_CYICONSPACING;
    public static int SM_CYKANJIWINDOW;
    public static int SM_CYMAXIMIZED;
    public static int SM_CYMAXTRACK;
    public static int SM_CYMENU;
    public static int SM_CYMENUCHECK;
    public static int SM_CYMENUSIZE;
    public static int SM_CYMIN;
    public static int SM_CYMINIMIZED;
    public static int SM_CYMINSPACING;
    public static int SM_CYMINTRACK;
    public static int SM_CYSIZE;
    public static int SM_CYSIZEFRAME;
    public static int SM_CYSMCAPTION;
    public static int SM_CYSMICON;
    public static int SM_CYSMSIZE;
    public static int SM_CYVIRTUALSCREEN;
    public static int SM_CYVSCROLL;
    public static int SM_DBCSENABLED;
    public static int SM_DEBUG;
    public static int SM_DIGITIZER;
    public static int SM_IMMENABLED;
    public static int SM_MAXIMUMTOUCHES;
    public static int SM_MEDIACENTER;
    public static int SM_MENUDROPALIGNMENT;
    public static int SM_MIDEASTENABLED;
    public static int SM_MOUSEPRESENT;
    public static int SM_MOUSEHORIZONTALWHEELPRESENT;
    public static int SM_MOUSEWHEELPRESENT;
    public static int SM_NETWORK;
    public static int SM_PENWINDOWS;
    public static int SM_REMOTECONTROL;
    public static int SM_REMOTESESSION;
    public static int SM_SAMEDISPLAYFORMAT;
    public static int SM_SECURE;
    public static int SM_SERVERR2;
    public static int SM_SHOWSOUNDS;
    public static int SM_SHUTTINGDOWN;
    public static int SM_SLOWMACHINE;
    public static int SM_STARTER;
    public static int SM_SWAPBUTTON;
    public static int SM_SYSTEMDOCKED;
    public static int SM_TABLETPC;
    public static int SM_XVIRTUALSCREEN;
    public static int SM_YVIRTUALSCREEN;
    /// <summary>
    /// The static constructor sets these to 0 through 3, but their declaration order differs from
    /// their value order.
    /// </summary>
    public static uint ModeValueTwo;
    public static uint ModeValueZero;
    public static uint ModeValueOne;
    public static uint ModeValueThree;
    /// <summary>
    /// Runs once, before the first access to any static field of the class. Reading a const member
    /// does not trigger it, because const values are copied into the calling code at compile time.
    /// </summary>
    static Win32Constants() {
        // The handle is built from -1 at run time because an `IntPtr` cannot be a `const`.
        InvalidHandle = new IntPtr(-1);
        // The offsets are not ascending (56, 67, 80, 43, 13), so code must not assume Offset1 <
        // Offset2 < ... < Offset5.
        Offset1 = 56;
        Offset2 = 67;
        Offset3 = 80;
        Offset4 = 43;
        // Most SM_ indexes are below 100. This one, SM_REMOTECONTROL and SM_SYSTEMDOCKED sit just
        // above 8192, SM_SHUTTINGDOWN at 8192, and SM_REMOTESESSION at 4096.
        SM_CONVERTIBLESLATEMODE = 8195;
        Offset5 = 13;
        SM_CXDOUBLECLK = 36;
        SM_CXDRAG = 68;
        SM_CXEDGE = 45;
        SM_CXFOCUSBORDER = 83;
        // SM_CXFRAME and SM_CXSIZEFRAME both take 32 from WS_EX_TRANSPARENT, and SM_CYFRAME and
        // SM_CYSIZEFRAME are both 33, so each pair queries the same metric. Changing
        // WS_EX_TRANSPARENT would move both X indexes at once.
        SM_CXFRAME = WS_EX_TRANSPARENT;
        // Takes 16 from WS_EX_ACCEPTFILES, while its Y counterpart SM_CYFULLSCREEN is set directly
        // to 17.
        SM_CXFULLSCREEN = WS_EX_ACCEPTFILES;
        SM_CXHSCROLL = 21;
        SM_CXHTHUMB = 10;
        SM_CXICON = 11;
        SM_CXICONSPACING = 38;
        SM_CXMAXIMIZED = 61;
        SM_CXMAXTRACK = 59;
        SM_CXMENUCHECK = 71;
        SM_CXMENUSIZE = 54;
        SM_CXMIN = 28;
        SM_CXMINIMIZED = 57;
        SM_CXMINSPACING = 47;
        SM_CXMINTRACK = 34;
        SM_CXPADDEDBORDER = 92;
        SM_CXSIZE = 30;
        SM_CXSIZEFRAME = WS_EX_TRANSPARENT;
        SM_CXSMICON = 49;
        SM_CXSMSIZE = 52;
        SM_CXVIRTUALSCREEN = 78;
        SM_CYCURSOR = 14;
        SM_CYDOUBLECLK = 37;
        SM_CYDRAG = 69;
        SM_CYEDGE = 46;
        SM_CYFOCUSBORDER = 84;
        SM_CYFRAME = 33;
        SM_CYFULLSCREEN = 17;
        SM_CYICON = 12;
        SM_CYICONSPACING = 39;
        SM_CYKANJIWINDOW = KanjiWindowMetric;
        SM_CYMAXIMIZED = 62;
        SM_CYMAXTRACK = 60;
        SM_CYMENU = 15;
        SM_CYMENUCHECK = 72;
        SM_CYMENUSIZE = 55;
        SM_CYMIN = 29;
        SM_CYMINIMIZED = 58;
        SM_CYMINSPACING = 48;
        SM_CYMINTRACK = 35;
        SM_CYSIZE = 31;
        SM_CYSIZEFRAME = 33;
        SM_CYSMCAPTION = 51;
        SM_CYSMICON = 50;
        SM_CYSMSIZE = 53;
        SM_CYVIRTUALSCREEN = 79;
        SM_CYVSCROLL = 20;
        SM_DBCSENABLED = 42;
        SM_DEBUG = 22;
        SM_DIGITIZER = 94;
        SM_IMMENABLED = 82;
        SM_MAXIMUMTOUCHES = 95;
        SM_MEDIACENTER = 87;
        SM_MENUDROPALIGNMENT = 40;
        SM_MIDEASTENABLED = MidEastMetric;
        SM_MOUSEPRESENT = 19;
        SM_MOUSEHORIZONTALWHEELPRESENT = 91;
        SM_MOUSEWHEELPRESENT = 75;
        SM_NETWORK = 63;
        SM_PENWINDOWS = 41;
        SM_REMOTECONTROL = 8193;
        // SM_REMOTESESSION takes 4096 from WS_EX_RIGHT, and SM_SHUTTINGDOWN takes 8192 from
        // WS_EX_RTLREADING. Editing those style constants would change which metric these indexes
        // query.
        SM_REMOTESESSION = WS_EX_RIGHT;
        SM_SAMEDISPLAYFORMAT = 81;
        SM_SECURE = 44;
        SM_SERVERR2 = 89;
        SM_SHOWSOUNDS = 70;
        SM_SHUTTINGDOWN = WS_EX_RTLREADING;
        SM_SLOWMACHINE = 73;
        SM_STARTER = 88;
        SM_SWAPBUTTON = 23;
        SM_SYSTEMDOCKED = 8196;
        SM_TABLETPC = 86;
        SM_XVIRTUALSCREEN = 76;
        SM_YVIRTUALSCREEN = 77;
        ModeValueTwo = 2;
        ModeValueZero = 0;
        ModeValueOne = 1;
        ModeValueThree = 3;
    }
    /// <summary>
    /// A nested static class, so its constants are reached as Win32Constants.LimitValues.LimitTwo
    /// and so on, and it can't be instantiated or hold instance state.
    /// </summary>
    public static class LimitValues {
        public const int LimitTwo = 2;
        public const int LimitZero = 0;
        public const int LimitEleven = 11;
        public const int LimitLarge = 721342;
    }
}
