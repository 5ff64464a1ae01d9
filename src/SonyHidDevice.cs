/*
 * Wraps native gamepad handles reached through NativeGamingInput. Static members list connected
 * gamepads and turn native add and remove callbacks into the DeviceConnected and
 * DeviceDisconnected events. Each instance reads state, vibration, user and button labels through
 * its own handle. Initialize has to run before callbacks arrive, and Deinitialize detaches them;
 * the two share the static s_initialized flag. Pairs in the cached exclusion list are left out of
 * GetDevices and make ContainsDevice return false.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using Rewired;
using Rewired.Utils.Attributes;
using Rewired.Platforms.Microsoft.WindowsGamingInput;
internal class SonyHidDevice : HidDeviceBase {
	private static bool s_initialized;
	private static PidVid[] s_excludedPidVids;
	/// <summary>
	/// Built on first access from one fixed pair plus every listed DualShock 4 and DualSense pair,
	/// then cached; each PidVid takes the product id first.
	/// </summary>
	private static Rewired.PidVid[] ExcludedPidVids {
		get {
			if (s_excludedPidVids == null) {
				List<Rewired.PidVid> list = new List<Rewired.PidVid>() {
					new Rewired.PidVid(0x2009, 0x57E)
				};
				for (int i = 0; i < Rewired.Consts.pidVids_sony_dualShock4.Count; i++) {
					list.Add(Rewired.Consts.pidVids_sony_dualShock4[i]);
				}
				for (int i = 0; i < Rewired.Consts.pidVids_sony_dualSense.Count; i++) {
					list.Add(Rewired.Consts.pidVids_sony_dualSense[i]);
				}
				s_excludedPidVids = list.ToArray();
			}
			return s_excludedPidVids;
		}
	}

	public static event Action<SonyHidDevice> DeviceConnected;

	public static event Action<SonyHidDevice> DeviceDisconnected;

	/// <summary>
	/// A second call without Deinitialize throws. If any registration fails, the listeners are
	/// unhooked as far as possible, errors in that cleanup are swallowed, and the original
	/// exception is rethrown with s_initialized still false, so a later call can retry.
	/// </summary>
	public static void Initialize() {
		if (s_initialized) {
			throw new Exception(typeof(SonyHidDevice) + " already initialized.");
		}
		try {
			NativeGamingInput.Gamepad_SetEventListener_GamepadAdded(new NativeGamingInput.GamepadAddedHandler(OnGamepadAdded));
			NativeGamingInput.Gamepad_SetEventListener_GamepadRemoved(new NativeGamingInput.GamepadRemovedHandler(OnGamepadRemoved));
			NativeGamingInput.Gamepad_ListenForEvents();
		}
		catch (Exception) {
			try {
				NativeGamingInput.Gamepad_StopListeningForEvents();
				NativeGamingInput.Gamepad_SetEventListener_GamepadAdded(null);
				NativeGamingInput.Gamepad_SetEventListener_GamepadRemoved(null);
			} catch {}
			throw;
		}
		s_initialized = true;
	}

	/// <summary>
	/// Subscribers are dropped before the native listeners are detached. Each native step has its
	/// own try, so one failure does not skip the rest.
	/// </summary>
	public static void Deinitialize() {
		if (!s_initialized) {
			return;
		}
		DeviceConnected = null;
		DeviceDisconnected = null;
		try {
			NativeGamingInput.Gamepad_StopListeningForEvents();
		} catch (Exception) {}
		try {
			NativeGamingInput.Gamepad_SetEventListener_GamepadAdded(null);
		} catch (Exception) {}
		try {
			NativeGamingInput.Gamepad_SetEventListener_GamepadRemoved(null);
		} catch (Exception) {}
		s_initialized = false;
	}

	public static void GetDevices(List<SonyHidDevice> results) {
		results.Clear();
		HandleValue gamepads = new HandleValue(NativeGamingInput.Gamepad_GetGamepads());
		if (gamepads.HasValue) {
			for (int count = (int)NativeGamingInput.Gamepad_GetGamepadCount(gamepads), i = 0; i < count; i++) {
				HandleValue gamepadHandle = new HandleValue(NativeGamingInput.Gamepad_GetGamepad(gamepads, (uint)i));
				if (gamepadHandle.HasValue) {
					SonyHidDevice device = new SonyHidDevice(gamepadHandle);
					// The HID view is used only to read ids and is reset right after. A gamepad
					// with no HID view is still added.
					HidDevice3 hidDevice = HidDevice3.FromGameController(device);
					if (hidDevice != null) {
						PidVid pidVid = new PidVid(hidDevice.ProductId, hidDevice.VendorId);
						hidDevice.Reset();
						if (ExcludedPidVids.Contains(pidVid)) {
							device.Reset();
							continue;
						}
					}
					results.Add(device);
				}
			}
		}
		gamepads.Release();
	}

	public static bool ContainsDevice(ushort vendorId, ushort productId) {
		// An excluded pair returns false before any enumeration, even while such a gamepad is
		// connected.
		if (ExcludedPidVids.Contains(new PidVid(productId, vendorId))) {
			return false;
		}
		HandleValue gamepads = new HandleValue(NativeGamingInput.Gamepad_GetGamepads());
		if (!gamepads.HasValue) {
			return false;
		}
		int count = (int)NativeGamingInput.Gamepad_GetGamepadCount(gamepads);
		bool found = false;
		for (int i = 0; i < count; i++) {
			HandleValue gamepadHandle = new HandleValue(NativeGamingInput.Gamepad_GetGamepad(gamepads, (uint)i));
			if (gamepadHandle.HasValue) {
				HidDevice3 hidDevice = HidDevice3.FromGameController(new SonyHidDevice(gamepadHandle));
				if (hidDevice != null && hidDevice.IsValid()) {
					found = MatchesDevice(vendorId, productId, hidDevice);
					hidDevice.Reset();
				}
				// Each checked handle is released, and the loop stops at the first match.
				gamepadHandle.Release();
				if (found) {
					break;
				}
			}
		}
		gamepads.Release();
		return found;
	}

	/// <summary>
	/// Tries the ids the HID device reports, then the Steam ids if they can be parsed.
	/// </summary>
	private static bool MatchesDevice(ushort vendorId, ushort productId, HidDevice3 device) {
		if (IdsMatch(vendorId, productId, device.VendorId, device.ProductId)) {
			return true;
		}
		PidVid steamIds;
		if (device.TryParseSteamIds(out steamIds) && IdsMatch(vendorId, productId, steamIds.vendorId, steamIds.productId)) {
			return true;
		}
		return false;
	}

	/// <summary>
	/// Vendors must match exactly. Products match when equal, or when the vendor is 0x45E and the
	/// device reports product 0; for example (0x45E, 0x2FF) against a device reporting (0x45E, 0)
	/// matches.
	/// </summary>
	private static bool IdsMatch(ushort vendorId, ushort productId, ushort deviceVendorId, ushort deviceProductId) {
		if (vendorId != deviceVendorId) {
			return false;
		}
		if (productId == deviceProductId) {
			return true;
		}
		if (vendorId == 0x45E && deviceProductId == 0) {
			return true;
		}
		return false;
	}

	/// <summary>
	/// Returns null instead of throwing when the conversion fails or yields an invalid handle.
	/// </summary>
	public static SonyHidDevice FromGameController(HidDeviceBase device) {
		try {
			NativeHandle handle = NativeGamingInput.Gamepad_FromGameController(device.Handle);
			if (!handle.IsValid) {
				return null;
			}
			return new SonyHidDevice(new HandleValue(handle));
		} catch (Exception) {
			return null;
		}
	}

	private static void ThrowIfNotInitialized() {
		if (!s_initialized) {
			throw new Exception(typeof(SonyHidDevice) + " not initialized.");
		}
	}

	/// <summary>
	/// Called from native code. The event is copied to a local so an unsubscribe between the null
	/// check and the call cannot leave it null, and the COM reference is added only when a
	/// subscriber will receive the wrapper.
	/// </summary>
	[MonoPInvokeCallback(typeof(NativeGamingInput.GamepadAddedHandler))]
	private static void OnGamepadAdded(NativeHandle handle) {
		if (!handle.IsValid) {
			return;
		}
		Action<SonyHidDevice> handler = DeviceConnected;
		if (handler != null) {
			NativeGamingInput.AddRefComObject(handle.Value);
			handler(new SonyHidDevice(new HandleValue(handle)));
		}
	}

	/// <summary>
	/// Same pattern as OnGamepadAdded, applied to removals.
	/// </summary>
	[MonoPInvokeCallback(typeof(NativeGamingInput.GamepadRemovedHandler))]
	private static void OnGamepadRemoved(NativeHandle handle) {
		if (!handle.IsValid) {
			return;
		}
		Action<SonyHidDevice> handler = DeviceDisconnected;
		if (handler != null) {
			NativeGamingInput.AddRefComObject(handle.Value);
			handler(new SonyHidDevice(new HandleValue(handle)));
		}
	}
	
	public SonyHidDevice(HandleValue handle) : base(handle) {}

	/// <summary>
	/// When the handle holds no value, reads return a zeroed vibration and writes are ignored.
	/// </summary>
	public GamepadVibration Vibration {
		get {
			GamepadVibration vibration;
			vibration = (default(GamepadVibration));
			if (!DeviceHandle.HasValue) {
				return vibration;
			}
			NativeGamingInput.Gamepad_GetVibration(DeviceHandle, ref vibration);
			return vibration;
		}
		set {
			if (!DeviceHandle.HasValue) {
				return;
			}
			NativeGamingInput.Gamepad_SetVibration(DeviceHandle, value);
		}
	}

	public DeviceIdentity User {
		get {
			if (!DeviceHandle.HasValue) {
				return null;
			}
			return NativeGamingInput.GetGamepadUser(DeviceHandle);
		}
	}
	
	/// <summary>
	/// Returns a zeroed reading when the handle holds no value.
	/// </summary>
	public GamepadState GetCurrentReading() {
		GamepadState state;
		state = (default(GamepadState));
		if (!DeviceHandle.HasValue) {
			return state;
		}
		NativeGamingInput.Gamepad_GetCurrentReading(DeviceHandle, ref state);
		return state;
	}

	public ButtonLabel GetButtonLabel(GamepadButtons button) {
		if (!DeviceHandle.HasValue) {
			return ButtonLabel.None;
		}
		return NativeGamingInput.Gamepad_GetButtonLabel(DeviceHandle, button);
	}

	/// <summary>
	/// Uses the handle type's equality, whereas the typed overload compares raw pointers and treats
	/// an other whose handle has no value as unequal.
	/// </summary>
	public override bool Equals(object obj) {
		SonyHidDevice other = obj as SonyHidDevice;
		if (other == null) {
			return false;
		}
		return DeviceHandle == other.DeviceHandle;
	}

	public override int GetHashCode() {
		return base.GetHashCode();
	}

	public bool Equals(SonyHidDevice other) {
		if ((other == null) || !other.DeviceHandle.HasValue) {
			return false;
		}
		return DeviceHandle.Pointer == other.DeviceHandle.Pointer;
	}
	
	/// <summary>
	/// Null on the left equals only null on the right; a non-null left goes through Equals, which
	/// returns false for a null right.
	/// </summary>
	public static bool operator ==(SonyHidDevice left, SonyHidDevice right) {
		if ((object)left == null) {
			return (object)right == null;
		}
		return left.Equals(right);
	}
	
	public static bool operator !=(SonyHidDevice left, SonyHidDevice right) {
		if ((object)left == null) {
			return (object)right != null;
		}
		return !left.Equals(right);
	}
}
