using Rewired;
using Rewired.Interfaces;
using Rewired.InputSources.SDL2;
using Rewired.InputSources.SDL3;
using System;
using System.Text;

/// <summary>
/// Simple utility class to monitor element values and print them to screen.
/// </summary>
sealed class Sdl2JoystickElementIdentifier : IElementIdentifierTool
{
    #region Private Fields
    /// <summary>
    /// UI text element used to display info
    /// </summary>
    Rewired.Internal.GUIText _text;
    /// <summary>
    /// The selected SDL2 input device id
    /// </summary>
    int _sdl2DeviceId;
    /// <summary>
    /// The SDL2 input source.
    /// </summary>
    SDL2InputSource _sdl2Source;
    /// <summary>
    /// The selected joystick guid
    /// </summary>
    Guid _selectedJoystickGuid;
    /// <summary>
    /// A cached list of SDL2 joysticks.
    /// </summary>
    System.Collections.Generic.IList<Sdl2JoystickInfo> _joysticks;
    /// <summary>
    /// Whether joysticks need to be refreshed the next frame.
    /// </summary>
    bool _shouldRefreshJoysticks;
    /// <summary>
    /// StringBuilder used when generating debug info.
    /// </summary>
    readonly StringBuilder sb = new StringBuilder();
    /// <summary>
    /// Determines whether the element identifier is active
    /// </summary>
    bool _isActive;
    #endregion

    #region Public Methods

    /// <summary>
    /// Initializes the SDL2 element identifier manager.
    /// </summary>
    /// <param name="text">The text field used onscreen</param>
    public void Initialize(Rewired.Internal.GUIText text)
    {
        _text = text;
    }

    /// <summary>
    /// Initializes the SDL2 element identifier after Unity has started.
    /// </summary>
    public void Start()
    {
        // Works only when the primary input source is SDL2; otherwise Start returns early,
        // _isActive stays false and Update does nothing.
        _sdl2Source = ReInput.primaryInputManager.inputSource as SDL2InputSource;
        if (_sdl2Source == null)
        {
            Logger.LogError("Unable to initialize SDL2 element identifier! You must add a Rewired Input Manager to the scene and set the input mode to SDL2.");
            return;
        }
        // Handlers are subscribed only after the source check passes; OnDestroy does not
        // unsubscribe them.
        ReInput.primaryInputManager.SystemDeviceConnectedEvent += OnSystemDeviceConnected;
        ReInput.primaryInputManager.SystemDeviceDisconnectedEvent += OnSystemDeviceDisconnected;
        RefreshJoysticks();
        _isActive = true;
    }

    /// <summary>
    /// Runs the SDL2 element identifies manager.
    /// </summary>
    public void Update()
    {
        if (!_isActive)
            return;
        // Clearing and publishing the header first means the screen shows only the title on frames
        // that return early with no joysticks.
        sb.Length = 0;
        sb.Append("SDL2 Joystick Element Identifier\n\n");
        _text.text = sb.ToString();

        int oldId = _sdl2DeviceId;
        Guid oldGuid = _selectedJoystickGuid;

        // Increment device id
        if (ReInput.controllers.Keyboard.GetKeyDown(KeyboardKeyCode.Equals) ||
            ReInput.controllers.Keyboard.GetKeyDown(KeyboardKeyCode.Plus) ||
            ReInput.controllers.Keyboard.GetKeyDown(KeyboardKeyCode.KeypadPlus))
        {
            // Key handling runs before the count is known, so the id may briefly go out of range;
            // the wrap below brings it back.
            _sdl2DeviceId++;
        }
        // Decrement device id
        if (ReInput.controllers.Keyboard.GetKeyDown(KeyboardKeyCode.Minus) ||
            ReInput.controllers.Keyboard.GetKeyDown(KeyboardKeyCode.KeypadMinus))
        {
            _sdl2DeviceId--;
        }

        // The refresh waits until here so a connection event only marks the list stale, and the
        // rebuild happens once, inside Update.
        if (_shouldRefreshJoysticks)
        {
            RefreshJoysticks();
            _shouldRefreshJoysticks = false;
        }

        int joystickCount = _joysticks != null ? _joysticks.Count : 0;
        if (joystickCount == 0)
            return; // no joysticks

        // Wrap device id between 0 and device count - 1
        if (_sdl2DeviceId < 0) _sdl2DeviceId = joystickCount - 1;
        else if (_sdl2DeviceId >= joystickCount) _sdl2DeviceId = 0;

        var j = _joysticks[_sdl2DeviceId];
        _selectedJoystickGuid = j.deviceInstanceGuid;

        bool logDeviceInfo = false;
        // Logs when either the index or the device behind it changes, so a different device
        // landing on the same index after a reconnect is logged too.
        if (oldId != _sdl2DeviceId || oldGuid != _selectedJoystickGuid)
        {
            logDeviceInfo = true;
        }

        // Print device list
        if (joystickCount > 0) sb.Append(joystickCount).Append(" connected devices:\n");
        for (int i = 0; i < joystickCount; i++)
        {
            sb.Append(_joysticks[i].hardwareName + "\n");
        }

        sb.Append("\n");

        // Print current selected info
        sb.Append("Current SDL2 device ").Append(_sdl2DeviceId).Append(": \"").Append(j.hardwareName).Append("\"\n");
        sb.Append("(Press + or - to change monitored device id.)\n\n");

        // Print device info
        Add("Product Name", "\"" + j.hardwareName + "\"");
        Add("Is Bluetooth Device", j.isBluetooth);
        Add("Device Type", j.hardwareTypeGuification.ToString());
        Add("Product Id", j.productId);
        Add("Vendor Id", j.vendorId);
        Add("Serial", j.serialNumber);
        Add("Path", j.deviceInstanceFilepath);
        Add("Motor Count", j.numberRumbleCapableMotors);
        sb.Append("\n");

        // Print element counts
        Add("Axis Count", j.axisCount);
        Add("Button Count", j.buttonCount);
        Add("Hat Count", j.hatCount);
        sb.Append("\n");

        // Log to console
        if (logDeviceInfo)
        {
            Logger.Log("" +
                "Device Name: \"" + j.hardwareName + "\"\n" +
                "Identifier: " + j.identifier.ToString() + "\n");
        }

        // Print axis
        for (int i = 0; i < j.numAxes; i++)
        {
            Add("Axis " + i, j.getAxisValueRaw(i) + " (" + j.getAxisValue(i) + ")");
        }

        // Print hats
        for (int i = 0; i < j.numHats; i++)
        {
            Add("Hat " + i, j.getHatValue(i));
        }

        // Print buttons
        string val = "";
        // Builds a comma-separated list of pressed button indices, e.g. "0, 3, 7"; the value is
        // empty when nothing is pressed.
        for (int i = 0; i < j.numButtons; i++)
        {
            if (j.getButton(i))
            {
                if (val != "")
                    val += ", ";
                val += i;
            }
        }
        Add("Buttons ", val);
        // Refresh UI Text
        _text.text = sb.ToString();
    }

    public void OnDestroy()
    {

    }
    #endregion

    #region Private Methods

    private void RefreshJoysticks()
    {
        _joysticks = _sdl2Source.GetJoysticks<Sdl2JoystickInfo>();
    }

    private void OnSystemDeviceConnected()
    {
        OnControllerConnectionChanged();
    }

    private void OnSystemDeviceDisconnected()
    {
        OnControllerConnectionChanged();
    }

    private void OnControllerConnectionChanged()
    {
        // Resets selection to index 0 and drops the cached list; the next Update takes the
        // joystickCount == 0 path until the deferred refresh runs.
        InternalReset();
        _shouldRefreshJoysticks = true; // defer refresh until the next Update
    }

    private void InternalReset()
    {
        _sdl2DeviceId = 0;
        _selectedJoystickGuid = System.Guid.Empty;
        _joysticks = null;
        _shouldRefreshJoysticks = false;
    }

    /// <summary>
    /// Writes one "label = value" line; value is formatted by StringBuilder.Append(object).
    /// </summary>
    private void Add(string label, object value)
    {
        sb.Append(label).Append(" = ").Append(value).AppendLine();
    }
    #endregion
}

/// <summary>
/// Simple utility class to monitor element values and print them to screen.
/// </summary>
sealed class Sdl3JoystickElementIdentifier : IElementIdentifierTool
{
    #region Private Fields
    /// <summary>
    /// UI text element used to display info
    /// </summary>
    Rewired.Internal.GUIText _text;
    /// <summary>
    /// The selected SDL3 input device id
    /// </summary>
    int _sdl3DeviceId;
    /// <summary>
    /// The SDL3 input source.
    /// </summary>
    SDL3InputSource _sdl3Source;
    /// <summary>
    /// The selected joystick guid
    /// </summary>
    Guid _selectedJoystickGuid;
    /// <summary>
    /// A cached list of SDL3 joysticks.
    /// </summary>
    System.Collections.Generic.IList<Sdl3JoystickInfo> _joysticks;
    /// <summary>
    /// Whether joysticks need to be refreshed the next frame.
    /// </summary>
    bool _shouldRefreshJoysticks;
    /// <summary>
    /// StringBuilder used when generating debug info.
    /// </summary>
    readonly StringBuilder sb = new StringBuilder();
    /// <summary>
    /// Determines whether the element identifier is active
    /// </summary>
    bool _isActive;
    #endregion

    #region Public Methods

    /// <summary>
    /// Initializes the SDL3 element identifier manager.
    /// </summary>
    /// <param name="text">The text field used onscreen</param>
    public void Initialize(Rewired.Internal.GUIText text)
    {
        _text = text;
    }

    /// <summary>
    /// Initializes the SDL3 element identifier after Unity has started.
    /// </summary>
    public void Start()
    {
        // Works only when the primary input source is SDL3; otherwise Start returns early and
        // Update stays inactive.
        _sdl3Source = ReInput.primaryInputManager.inputSource as SDL3InputSource;
        if (_sdl3Source == null)
        {
            Logger.LogError("Unable to initialize SDL3 element identifier! You must add a Rewired Input Manager to the scene and set the input mode to SDL3.");
            return;
        }
        ReInput.primaryInputManager.SystemDeviceConnectedEvent += OnSystemDeviceConnected;
        ReInput.primaryInputManager.SystemDeviceDisconnectedEvent += OnSystemDeviceDisconnected;
        RefreshJoysticks();
        _isActive = true;
    }

    /// <summary>
    /// Runs the SDL3 element identifies manager.
    /// </summary>
    public void Update()
    {
        if (!_isActive)
            return;
        // Header is published before the early return so an empty device list still shows the
        // title.
        sb.Length = 0;
        sb.Append("SDL3 Joystick Element Identifier\n\n");
        _text.text = sb.ToString();

        int oldId = _sdl3DeviceId;
        Guid oldGuid = _selectedJoystickGuid;

        // Increment device id
        if (ReInput.controllers.Keyboard.GetKeyDown(KeyboardKeyCode.Equals) ||
            ReInput.controllers.Keyboard.GetKeyDown(KeyboardKeyCode.Plus) ||
            ReInput.controllers.Keyboard.GetKeyDown(KeyboardKeyCode.KeypadPlus))
        {
            // Can leave the range for one frame; the wrap below corrects it.
            _sdl3DeviceId++;
        }
        // Decrement device id
        if (ReInput.controllers.Keyboard.GetKeyDown(KeyboardKeyCode.Minus) ||
            ReInput.controllers.Keyboard.GetKeyDown(KeyboardKeyCode.KeypadMinus))
        {
            _sdl3DeviceId--;
        }

        // Deferred rebuild for connection events, run once here inside Update.
        if (_shouldRefreshJoysticks)
        {
            RefreshJoysticks();
            _shouldRefreshJoysticks = false;
        }

        int joystickCount = _joysticks != null ? _joysticks.Count : 0;
        if (joystickCount == 0)
            return; // no joysticks

        // Wrap device id between 0 and device count - 1
        if (_sdl3DeviceId < 0) _sdl3DeviceId = joystickCount - 1;
        else if (_sdl3DeviceId >= joystickCount) _sdl3DeviceId = 0;

        var j = _joysticks[_sdl3DeviceId];
        _selectedJoystickGuid = j.deviceInstanceGuid;

        bool logDeviceInfo = false;
        // A change of index or of the device at that index triggers one console log.
        if (oldId != _sdl3DeviceId || oldGuid != _selectedJoystickGuid)
        {
            logDeviceInfo = true;
        }

        // Print device list
        if (joystickCount > 0) sb.Append(joystickCount).Append(" connected devices:\n");
        for (int i = 0; i < joystickCount; i++)
        {
            sb.Append(_joysticks[i].hardwareName + "\n");
        }

        sb.Append("\n");

        // Print current selected info
        sb.Append("Current SDL3 device ").Append(_sdl3DeviceId).Append(": \"").Append(j.hardwareName).Append("\"\n");
        sb.Append("(Press + or - to change monitored device id.)\n\n");

        // Print device info
        Add("Product Name", "\"" + j.hardwareName + "\"");
        Add("Is Bluetooth Device", j.isBluetooth);
        Add("Device Type", j.hardwareTypeGuification.ToString());
        Add("Product Id", j.productId);
        Add("Vendor Id", j.vendorId);
        Add("Serial", j.serialNumber);
        Add("Path", j.deviceInstanceFilepath);
        Add("Motor Count", j.numberRumbleCapableMotors);
        sb.Append("\n");

        // Print element counts
        Add("Axis Count", j.axisCount);
        Add("Button Count", j.buttonCount);
        Add("Hat Count", j.hatCount);
        sb.Append("\n");

        // Log to console
        if (logDeviceInfo)
        {
            Logger.Log("" +
                "Device Name: \"" + j.hardwareName + "\"\n" +
                "Identifier: " + j.identifier.ToString() + "\n");
        }

        // Print axis
        for (int i = 0; i < j.numAxes; i++)
        {
            Add("Axis " + i, j.getAxisValueRaw(i) + " (" + j.getAxisValue(i) + ")");
        }

        // Print hats
        for (int i = 0; i < j.numHats; i++)
        {
            Add("Hat " + i, j.getHatValue(i));
        }

        // Print buttons
        string val = "";
        // Collects pressed button indices as "0, 3, 7"; empty when nothing is pressed.
        for (int i = 0; i < j.numButtons; i++)
        {
            if (j.getButton(i))
            {
                if (val != "")
                    val += ", ";
                val += i;
            }
        }
        Add("Buttons ", val);
        // Refresh UI Text
        _text.text = sb.ToString();
    }

    public void OnDestroy()
    {

    }
    #endregion

    #region Private Methods

    private void RefreshJoysticks()
    {
        _joysticks = _sdl3Source.GetJoysticks<Sdl3JoystickInfo>();
    }

    private void OnSystemDeviceConnected()
    {
        OnControllerConnectionChanged();
    }

    private void OnSystemDeviceDisconnected()
    {
        OnControllerConnectionChanged();
    }

    private void OnControllerConnectionChanged()
    {
        // Clears the list and selection; the count stays 0 until the next Update refreshes.
        InternalReset();
        _shouldRefreshJoysticks = true; // defer refresh until the next Update
    }

    private void InternalReset()
    {
        _sdl3DeviceId = 0;
        _selectedJoystickGuid = System.Guid.Empty;
        _joysticks = null;
        _shouldRefreshJoysticks = false;
    }

    private void Add(string label, object value)
    {
        sb.Append(label).Append(" = ").Append(value).AppendLine();
    }
    #endregion
}
