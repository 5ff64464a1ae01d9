/// <summary>
/// Creates a hidden Win32 window, or a message-only one, and forwards its messages to a
/// caller-supplied delegate. The constructor registers a window class whose procedure is the shared
/// StaticWndProc and passes this instance's tracker id as the creation parameter. On WM_CREATE,
/// StaticWndProc stores that id in the window's user data. On later messages it reads the id back,
/// finds the instance through ObjectInstanceTracker and calls its custom delegate. Dispose destroys
/// the window and unregisters the class.
/// </summary>
internal class MessageWindow : System.IDisposable
{
  private const uint WM_CREATE = 1;
  private const int GWL_USERDATA = -21;

  private readonly ushort classAtom;
  private readonly string className;
  private bool disposed;
  private nint handle;
  private int registerAttempts;
  private uint instanceId;
  /// <summary>
  /// Holding the delegate in a field keeps it reachable while native code holds the function
  /// pointer made from it, so the garbage collector cannot reclaim it.
  /// </summary>
  private MessageWindow.WndProcDelegate wndProcDelegate;
  private MessageWindow.WndProcDelegate customWndProcDelegate;

  [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "RegisterClassW", SetLastError = true)]
  private static extern ushort RegisterClass([System.Runtime.InteropServices.In] 
    ref MessageWindow.WindowClass windowClass);

  [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "UnregisterClassW", SetLastError = true)]
  private static extern bool UnregisterClass(
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] 
    string className,
    nint instance);

  [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "CreateWindowExW", SetLastError = true)]
  private static extern nint CreateWindowEx(
    uint exStyle,
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] 
    string className,
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] 
    string windowName,
    uint style,
    int x,
    int y,
    int width,
    int height,
    nint parent,
    nint menu,
    nint instance,
    nint param);

  [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "DefWindowProcW", 
  SetLastError = true)]
  private static extern nint DefWindowProc(
    nint hWnd,
    uint msg,
    nint wParam,
    nint lParam);

  [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "DestroyWindow", 
  SetLastError = true)]
  private static extern bool DestroyWindow(nint hWnd);

  public nint Handle => this.handle;

  public void Dispose()
  {
    this.Dispose(true);
    System.GC.SuppressFinalize((object) this);
  }

  /// <summary>
  /// The finalizer releases the window and class if Dispose was never called, but it leaves the
  /// tracker registration in place.
  /// </summary>
  ~MessageWindow() => this.Dispose(false);

  private void Dispose(bool disposing)
  {
    if (this.disposed)
      return;
    if (disposing)
      Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.Unregister(this.instanceId);
    if (this.handle != System.IntPtr.Zero)
    {
      MessageWindow.DestroyWindow(this.handle);
      this.handle = System.IntPtr.Zero;
    }
    // Unregistering with a zero instance matches registration, which leaves WindowClass.Instance
    // at zero.
    if (this.classAtom != (ushort) 0 && 
    !string.IsNullOrEmpty(this.className))
      MessageWindow.UnregisterClass(this.className, 
      System.IntPtr.Zero);
    this.disposed = true;
  }

  public MessageWindow(
    string className,
    bool createMessageOnlyWindow,
    MessageWindow.WndProcDelegate staticCustomWndProcDelegate)
  {
    if (string.IsNullOrEmpty(className))
      throw new System.ArgumentNullException(nameof (className));
    if (staticCustomWndProcDelegate == null)
      throw new System.ArgumentNullException(nameof (staticCustomWndProcDelegate));
    this.instanceId = Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.Register((object) this);
    this.className = className;
    this.wndProcDelegate = MessageWindow.StaticWndProc;
    this.customWndProcDelegate = staticCustomWndProcDelegate;
    this.registerAttempts = 0;
    MessageWindow.WindowClass windowClass = default (MessageWindow.WindowClass);
    windowClass.WndProc = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate((System.Delegate) this.wndProcDelegate);
    // The first attempt uses the given name; each failure bumps the count and appends it. For
    // "Foo", the names tried are "Foo", "Foo1", "Foo2" and so on through "Foo19", which makes 20
    // attempts in all. A success breaks out before the suffix step, so className keeps the name
    // that registered.
    for (; (int) this.classAtom == 0 && this.registerAttempts < 20; 
    className = this.className + (object) 
    this.registerAttempts)
    {
      windowClass.ClassName = className;
      this.classAtom = MessageWindow.RegisterClass(ref windowClass);
      if ((int) this.classAtom != 0)
        break;
      ++this.registerAttempts;
    }
    if ((int) this.classAtom == 0)
      throw new System.Exception("Could not register window class!");
    // Storing the suffixed name lets Dispose unregister the class that was actually registered.
    if (this.className != className)
      this.className = className;
    // The instance id travels as the creation parameter, narrowed through int, and StaticWndProc
    // reads it back from CREATESTRUCT on WM_CREATE.
    if (!createMessageOnlyWindow)
      this.handle = this.CreateWindow(className, new System.IntPtr((int) this.instanceId));
    else
      this.handle = 
         this.CreateMessageOnlyWindow(className, new System.IntPtr((int) this.instanceId));
  }

  /// <summary>
  /// This creates a zero-sized top-level window with no style, parent or menu, so it is never
  /// visible.
  /// </summary>
  private nint CreateWindow(string windowClassName, nint param) => 
  MessageWindow.CreateWindowEx(0U, windowClassName, string.Empty, 0U, 0, 0, 0, 0, 
  System.IntPtr.Zero, System.IntPtr.Zero, System.IntPtr.Zero, param);

  /// <summary>
  /// Parenting the window to HWND_MESSAGE makes it message-only: it can receive messages but is not
  /// enumerated or shown.
  /// </summary>
  private nint CreateMessageOnlyWindow(string windowClassName, nint param) => 
  MessageWindow.CreateWindowEx(0U, windowClassName, string.Empty, 0U, 0, 0, 0, 0, 
  KeyboardLayoutIds.HWND_MESSAGE, System.IntPtr.Zero, System.IntPtr.Zero, param);

  [Rewired.Utils.Attributes.MonoPInvokeCallback(typeof (MessageWindow.WndProcDelegate))]
  private static unsafe nint StaticWndProc(
    nint hWnd,
    uint msg,
    nint wParam,
    nint lParam)
  {
    // A message with a null window handle goes straight to the default procedure.
    if (hWnd == System.IntPtr.Zero)
      return MessageWindow.DefWindowProc(hWnd, msg, wParam, lParam);
    if (msg == MessageWindow.WM_CREATE)
    {
      MessageWindow.CreateStruct* createStruct = (MessageWindow.CreateStruct*) lParam;
      // A zero creation parameter leaves the user data unset, so later messages for that window
      // find no instance.
      if ((*createStruct).CreateParams != System.IntPtr.Zero)
        NativeInput.SetWindowLongPtr(hWnd, MessageWindow.GWL_USERDATA, (*createStruct).CreateParams);
    }
    else
    {
      System.IntPtr userData = NativeInput.GetWindowLongPtr(hWnd, MessageWindow.GWL_USERDATA);
      // The stored pointer is narrowed back to 32 bits, mirroring the int cast used when the
      // window was created.
      uint id = (uint) userData.ToInt32();
      MessageWindow window;
      // Messages that arrive before WM_CREATE, or after the id has been unregistered, skip the
      // custom delegate. The delegate's return value is discarded, and the default procedure's
      // result is always returned.
      if (Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Default.TryGetInstance<MessageWindow>(id, out window))
        window.customWndProcDelegate(hWnd, msg, wParam, lParam);
    }
    return MessageWindow.DefWindowProc(hWnd, msg, wParam, lParam);
  }

  /// <summary>
  /// Replaces the delegate used for later messages; it is read again from the instance on each
  /// dispatch.
  /// </summary>
  public void SetCustomWndProc(
    MessageWindow.WndProcDelegate customWndProc)
  {
    this.customWndProcDelegate = customWndProc;
  }

  /// <summary>
  /// StdCall matches the calling convention Win32 uses for window procedures.
  /// </summary>
  [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.StdCall)]
  public delegate nint WndProcDelegate(nint hWnd, uint msg, nint wParam, nint lParam);

  /// <summary>
  /// Sequential layout follows the native WNDCLASSW field order, so fields must not be reordered or
  /// removed.
  /// </summary>
  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, 
  CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
  private struct WindowClass
  {
    public uint Style;
    public nint WndProc;
    public int ClassExtraBytes;
    public int WindowExtraBytes;
    public nint Instance;
    public nint Icon;
    public nint Cursor;
    public nint Background;
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
    public string MenuName;
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
    public string ClassName;
  }

  /// <summary>
  /// Mirrors the native CREATESTRUCTW layout; only CreateParams, the first field, is read, through
  /// the pointer passed in lParam.
  /// </summary>
  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, 
  CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
  private struct CreateStruct
  {
    public nint CreateParams;
    public nint Instance;
    public nint Menu;
    public nint Parent;
    public int Height;
    public int Width;
    public int Y;
    public int X;
    public int Style;
    public nint Name;
    public nint ClassNameRef;
    public uint ExStyle;
  }
}
