/*
 * Enumerates present HID device interfaces through SetupAPI and builds a DeviceEntry record for
 * each one, which the public methods turn into DeviceCapabilities2 objects filtered by path or by
 * vendor and product ids. For each HID interface, LoadDeviceRecords attaches the location string
 * of the USB hub it sits under, using a flat hub tree built by PopulateParentDevices. It also
 * checks whether an ancestor with a BTHENUM device id makes the interface a Bluetooth device.
 * Bluetooth candidates are kept only if IsHidDevice returns true, which consults the native
 * Bluetooth device search. The working lists, the HID class GUID and the Bluetooth search buffers
 * are all static and reused, so two enumerations running at once would clear and fill the same
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils.Classes.Data;

internal partial class CapabilityCatalog {

	/// <summary>
	/// Ancestor device ids are matched against this prefix, ignoring case, to mark a HID device as
	/// Bluetooth.
	/// </summary>
	private const string BluetoothEnumeratorPrefix = "BTHENUM";

	/// <summary>
	/// SetupDiGetClassDevs flags: return only devices present now, and enumerate by device
	/// interface class rather than by setup class.
	/// </summary>
	private const int DigcfPresent = 0x2;
	private const int DigcfDeviceInterface = 0x10;

	/// <summary>
	/// Registry property codes passed to GetRegistryProperty to pick which string is read.
	/// </summary>
	private const int SpdrpDeviceDesc = 0;
	private const int SpdrpMfg = 11;
	private const int SpdrpFriendlyName = 12;
	private const int SpdrpLocationInformation = 13;

	/// <summary>
	/// Access mask combining generic read and generic write, used when IsHidDevice opens the
	/// device.
	/// </summary>
	private const uint GenericReadWrite = 0xC0000000u;

	/// <summary>
	/// Empty until HidGuid first fetches the class GUID, then reused.
	/// </summary>
	private static Guid _hidGuid;
	/// <summary>
	/// Flat hub tree rebuilt on each LoadDeviceRecords call; HubNode describes how its rows link.
	/// </summary>
	private static List<HubNode> _cachedParentDevices;
	/// <summary>
	/// Returned directly by LoadDeviceRecords, so every caller receives this same list instance,
	/// cleared and refilled on each load.
	/// </summary>
	private static List<DeviceEntry> _cachedDevices;
	/// <summary>
	/// Bluetooth friendly names, filled lazily by the first Bluetooth device met during a load.
	/// </summary>
	private static List<DeviceNameEntry> _cachedExtraDevices;
	/// <summary>
	/// Search options shared by GetDeviceCount and IsHidDevice: authenticated, remembered and
	/// connected devices are returned, unknown ones are not.
	/// </summary>
	private static NativeInterop.NativeStateHeader _searchParams;
	private static NativeInterop.NativeLayoutFactory _deviceInfo;
	/// <summary>
	/// Buffer sized to the default device-info layout, which the parameterless GetDeviceCount
	/// passes to the native search calls.
	/// </summary>
	private static NativeBuffer _deviceInfoBuffer;

	/// <summary>
	/// GetDeviceCount reuses _deviceInfoBuffer. Its size value at offset 0 is written
	/// once here and never rewritten.
	/// </summary>
	static CapabilityCatalog() {
		_hidGuid = Guid.Empty;
		_cachedParentDevices = new List<HubNode>();
		_cachedDevices = new List<DeviceEntry>();
		_cachedExtraDevices = new List<DeviceNameEntry>();
		_searchParams = new NativeInterop.NativeStateHeader {
			size = (uint)Marshal.SizeOf(typeof(NativeInterop.NativeStateHeader)),
			returnAuthenticated = true,
			returnRemembered = true,
			returnUnknown = false,
			returnConnected = true,
			handle = IntPtr.Zero
		};
		_deviceInfo = NativeInterop.NativeLayoutFactory.CreateDefaultHeader();
		_deviceInfoBuffer = new NativeBuffer((int)_deviceInfo.Size);
		_deviceInfoBuffer.Write(_deviceInfo.Size, 0);
	}

	// Returns true if a HID device exists with this path
	public static bool IsDevicePresent(string path) {
		bool result = false;
		Guid hidGuid = HidGuid; // get the guid for HID devices
		IntPtr deviceInfoSet = HidCapsSource.GetClassDevs(ref hidGuid, null, 0, DigcfPresent | DigcfDeviceInterface);

		// If we didn't get -1, then we were successful...
		if(deviceInfoSet.ToInt64() != -1) {
			HidCapsSource.DeviceInfoData deviceInfo = CreateDeviceInfoData();
			int deviceIndex = 0;
			// The outer loop walks devices by index until EnumDeviceInfo fails past the last one;
			// the inner loop walks each device's HID interfaces the same way.
			while(HidCapsSource.EnumDeviceInfo(deviceInfoSet, deviceIndex, ref deviceInfo)) {
				deviceIndex++;
				HidCapsSource.InterfaceData interfaceData = default(HidCapsSource.InterfaceData);
				interfaceData.Size = Marshal.SizeOf(interfaceData);
				int interfaceIndex = 0;
				while(HidCapsSource.EnumDeviceInterfaces(deviceInfoSet, ref deviceInfo, ref hidGuid, interfaceIndex, ref interfaceData)) {
					interfaceIndex++;
					// Compared with == against the raw path from GetDevicePath, so the match is
					// ordinal and case-sensitive, not against the normalized Path of DeviceEntry.
					if(path == GetDevicePath(deviceInfoSet, interfaceData)) {
						result = true;
						break;
					}
				}
				// The inner break only leaves the interface loop, so this second check is what
				// also stops the device loop.
				if(result) {
					break;
				}
			}

			// Call this to free the list we allocated earlier with SetupDiGetClassDevs.
			HidCapsSource.DestroyDeviceInfoList(deviceInfoSet);
		}
		return result;
	}

	/// <summary>
	/// Returns the shared cached list itself; a later call to any enumerating method clears and
	/// refills it.
	/// </summary>
	public static IList<DeviceEntry> GetDeviceList() {
		return LoadDeviceRecords();
	}

	/// <summary>
	/// Matches the normalized Path using the caller's comparison, for example
	/// StringComparison.OrdinalIgnoreCase.
	/// </summary>
	public static DeviceCapabilities2 FindDevice(IList<DeviceEntry> devices, string deviceKey, StringComparison comparison) {
		if(devices == null) {
			return null;
		}
		// No match yields a default record whose null Path makes CreateDevice return null.
		return CreateDevice(devices.FirstOrDefault(x => x.Path.Equals(deviceKey, comparison)));
	}

	/// <summary>
	/// A null or empty Path, or any exception while building, returns null.
	/// </summary>
	public static DeviceCapabilities2 CreateDevice(DeviceEntry record) {
		try {
			if(string.IsNullOrEmpty(record.Path)) {
				return null;
			}
			return new DeviceCapabilities2(record.DevicePath, record.InstanceId, record.Description, record.Manufacturer, record.HubNumber, record.PortNumber, record.IsBluetoothDevice, record.BluetoothDeviceName);
		} catch(Exception) {
			return null;
		}
	}

	/// <summary>
	/// Null when no record's normalized Path equals deviceKey exactly.
	/// </summary>
	public static DeviceCapabilities2 FindFirstDevice(string deviceKey) {
		return GetHIDDeviceInfos(deviceKey).FirstOrDefault();
	}

	/// <summary>
	/// The Select is deferred, so capabilities are built during enumeration from whatever the
	/// shared list holds at that time.
	/// </summary>
	public static IEnumerable<DeviceCapabilities2> GetDevices() {
		IList<DeviceEntry> devices = LoadDeviceRecords();
		return devices.Select(x => CreateCapabilities(x));
	}

	public static IEnumerable<DeviceCapabilities2> GetHIDDeviceInfos(string deviceKey) {
		IEnumerable<DeviceEntry> devices = LoadDeviceRecords().Where(x => x.Path == deviceKey);
		return devices.Select(x => CreateCapabilities(x));
	}

	/// <summary>
	/// Every record becomes a DeviceCapabilities2 before the filter runs, because the ids come from
	/// its Attributes. An empty productIds array matches nothing.
	/// </summary>
	public static IEnumerable<DeviceCapabilities2> GetHIDDeviceInfos(int vendorId, params int[] productIds) {
		IList<DeviceEntry> devices = LoadDeviceRecords();
		return devices.Select(x => CreateCapabilities(x)
			).Where(x =>
				x.Attributes.VendorId == vendorId && productIds.Contains(x.Attributes.ProductId));
	}

	public static IEnumerable<DeviceCapabilities2> GetHIDDeviceInfos(int vendorId) {
		IList<DeviceEntry> devices = LoadDeviceRecords();
		return devices.Select(x => CreateCapabilities(x)
			).Where(x => x.Attributes.VendorId == vendorId);
	}

	/// <summary>
	/// Stops at the first Bluetooth device; because GetDevices is lazy, later records are never
	/// turned into capabilities.
	/// </summary>
	public static bool HasBluetoothDevice() {
		foreach(DeviceCapabilities2 device in GetDevices()) {
			if(device.IsBluetooth) return true;
		}
		return false;
	}

	/// <summary>
	/// Uses the static search options and buffer, so concurrent calls would share one buffer.
	/// </summary>
	public static int GetDeviceCount() {
		return GetDeviceCount(ref _searchParams, _deviceInfoBuffer);
	}

	/// <summary>
	/// Counts each record whose int at offset 20 of the buffer is positive. The loop ends when
	/// BluetoothFindNextDevice fails, which closes the search handle. A zero handle from the first
	/// call gives 0, and an exception is swallowed, returning the count reached so far.
	/// </summary>
	public static int GetDeviceCount(ref NativeInterop.NativeStateHeader searchParams, NativeBuffer buffer) {
		int count = 0;
		try {
			IntPtr handle = NativeInterop.BluetoothFindFirstDevice(ref searchParams, (IntPtr)buffer);
			while(handle != IntPtr.Zero) {
				if(buffer.ReadInt(20) > 0) {
					count++;
				}
				if(!NativeInterop.BluetoothFindNextDevice(handle, (IntPtr)buffer)) {
					NativeInterop.BluetoothFindDeviceClose(handle);
					break;
				}
			}
		} catch(Exception) {
		}
		return count;
	}

	/// <summary>
	/// Unlike CreateDevice, there is no empty-path check and no catch, so a failing constructor
	/// throws out of the caller's enumeration.
	/// </summary>
	private static DeviceCapabilities2 CreateCapabilities(DeviceEntry record) {
		return new DeviceCapabilities2(record.DevicePath, record.InstanceId, record.Description, record.Manufacturer, record.HubNumber, record.PortNumber, record.IsBluetoothDevice, record.BluetoothDeviceName);
	}

	/// <summary>
	/// Rebuilds _cachedDevices from scratch on every call. If SetupDiGetClassDevs fails, it returns
	/// the cleared, empty list.
	/// </summary>
	private static IList<DeviceEntry> LoadDeviceRecords() {
		_cachedDevices.Clear();

		Guid hidGuid = HidGuid;
		IntPtr deviceInfoSet = HidCapsSource.GetClassDevs(ref hidGuid, null, 0, DigcfPresent | DigcfDeviceInterface);

		// If we didn't get -1, then we were successful...
		if(deviceInfoSet.ToInt64() != -1) {
			HidCapsSource.DeviceInfoData deviceInfo = CreateDeviceInfoData();
			int deviceIndex = 0;

			// The hub tree and the name list are reset once per load, before any HID interface is
			// examined, because every interface looks them up.
			_cachedParentDevices.Clear();
			PopulateParentDevices(_cachedParentDevices);
			List<HubNode> parentDevices = _cachedParentDevices;
			_cachedExtraDevices.Clear();
			List<DeviceNameEntry> extraDevices = _cachedExtraDevices;

			while(HidCapsSource.EnumDeviceInfo(deviceInfoSet, deviceIndex, ref deviceInfo)) {
				deviceIndex++;
				HidCapsSource.InterfaceData interfaceData = default(HidCapsSource.InterfaceData);
				interfaceData.Size = interfaceData.StructSize;
				int interfaceIndex = 0;
				while(HidCapsSource.EnumDeviceInterfaces(deviceInfoSet, ref deviceInfo, ref hidGuid, interfaceIndex, ref interfaceData)) {
					interfaceIndex++;

					string devicePath = GetDevicePath(deviceInfoSet, interfaceData);
					string instanceId = GetInstanceId(deviceInfoSet, ref deviceInfo);
					// The bus-reported description wins when present; the registry description is
					// used only when that returns null.
					string description = GetBusReportedDescription(deviceInfoSet, ref deviceInfo) ?? GetDeviceDescription(deviceInfoSet, ref deviceInfo);
					string manufacturer = GetManufacturer(deviceInfoSet, ref deviceInfo);
					string locationInfo = string.Empty;

					// DevInst is the devnode handle on which the hub tree and the Bluetooth
					// lookups are keyed.
					uint deviceHandle = (uint)deviceInfo.DevInst;
					// Finds this devnode among the hub descendants and takes the location string
					// of its hub row. Example: rows [hubA(-1), x(0), y(0), hubB(-1), z(3)] and a
					// HID devnode z give ParentIndex 3, so hubB's location is used. A device under
					// nested hubs appears under each hub, and the first matching row in list order
					// wins. An out-of-range ParentIndex, such as a hub row's -1, logs an error and
					// the scan continues.
					for(int count = parentDevices.Count, i = 0; i < count; i++) {
						if(parentDevices[i].DeviceHandle == deviceHandle) {
							int parentIndex = parentDevices[i].ParentIndex;
							if(parentIndex < 0 || parentIndex >= count) {
								Logger.LogError("USB device index out of range.");
							} else {
								locationInfo = parentDevices[parentIndex].HubLocationInfo;
								break;
							}
						}
					}

					bool isBluetooth;
					string bluetoothName;
					// isBluetooth can come back true with an empty name when a BTHENUM ancestor
					// exists but its name or sibling lookup fails.
					CheckForBluetooth(deviceHandle, ref extraDevices, out isBluetooth, out bluetoothName);

					bool skip = false;
					// Only Bluetooth interfaces are probed by opening them; the others are kept
					// without a probe.
					if(isBluetooth) {
						skip = !IsHidDevice(devicePath, true);
					}
					if(!skip) {
						_cachedDevices.Add(new DeviceEntry(devicePath, instanceId, description, manufacturer, locationInfo, isBluetooth, bluetoothName));
					}
				}
			}

			// Call this to free the list we allocated earlier with SetupDiGetClassDevs.
			HidCapsSource.DestroyDeviceInfoList(deviceInfoSet);
		}

		return _cachedDevices;
	}

	/// <summary>
	/// Appends each USB hub as a row with ParentIndex -1 and its location information, then one row
	/// for each descendant devnode pointing back to that hub row's index.
	/// </summary>
	private static void PopulateParentDevices(List<HubNode> parents) {
		Guid classGuid = HidCapsSource.UsbHubInterfaceGuid;
		IntPtr deviceInfoSet = HidCapsSource.GetClassDevs(ref classGuid, null, 0, DigcfPresent | DigcfDeviceInterface);

		// If we didn't get -1, then we were successful...
		if(deviceInfoSet.ToInt64() != -1) {
			HidCapsSource.DeviceInfoData deviceInfo = CreateDeviceInfoData();
			int deviceIndex = 0;

			while(HidCapsSource.EnumDeviceInfo(deviceInfoSet, deviceIndex, ref deviceInfo)) {
				deviceIndex++;
				HidCapsSource.InterfaceData interfaceData = default(HidCapsSource.InterfaceData);
				interfaceData.Size = interfaceData.StructSize;
				int interfaceIndex = 0;
				while(HidCapsSource.EnumDeviceInterfaces(deviceInfoSet, ref deviceInfo, ref classGuid, interfaceIndex, ref interfaceData)) {
					interfaceIndex++;

					string locationInfo = GetLocationInformation(deviceInfoSet, ref deviceInfo);
					parents.Add(new HubNode(-1, (uint)deviceInfo.DevInst, locationInfo)); // get location info of the parent
					// Index that the descendant rows added below point back to.
					int parentIndex = parents.Count - 1;
					List<uint> children = GetDescendants((uint)deviceInfo.DevInst); // get children
					if(children != null) {
						for(int i = 0; i < children.Count; i++) {
							parents.Add(new HubNode(parentIndex, children[i], null)); // add child
						}
					}
				}
			}

			HidCapsSource.DestroyDeviceInfoList(deviceInfoSet);
		}
	}

	/// <summary>
	/// Returns the same list it was given, with one entry for each present Bluetooth-class devnode;
	/// without the interface flag, devices are enumerated by setup class.
	/// </summary>
	private static List<DeviceNameEntry> PopulateDeviceNames(List<DeviceNameEntry> names) {
		Guid classGuid = HidCapsSource.BluetoothClassGuid;
		IntPtr deviceInfoSet = HidCapsSource.GetClassDevs(ref classGuid, null, 0, DigcfPresent);
		if(deviceInfoSet.ToInt64() != -1) {
			HidCapsSource.DeviceInfoData deviceInfo = CreateDeviceInfoData();
			int deviceIndex = 0;
			while(HidCapsSource.EnumDeviceInfo(deviceInfoSet, deviceIndex, ref deviceInfo)) {
				deviceIndex++;
				names.Add(new DeviceNameEntry((uint)deviceInfo.DevInst, GetFriendlyName(deviceInfoSet, ref deviceInfo)));
			}
			HidCapsSource.DestroyDeviceInfoList(deviceInfoSet);
		}
		return names;
	}

	/// <summary>
	/// Breadth-first walk below deviceHandle. Example: children A and B, with C under A, give [A,
	/// B, C]. Returns null rather than an empty list when deviceHandle has no child.
	/// </summary>
	private static List<uint> GetDescendants(uint deviceHandle) {
		List<uint> children = GetChildren(deviceHandle);
		if(children == null) return null;
		Queue<uint> queue = new Queue<uint>(children);
		List<uint> result = new List<uint>();
		while(queue.Count > 0) {
			uint current = queue.Dequeue();
			result.Add(current);
			List<uint> grandChildren = GetChildren(current);
			if(grandChildren != null) {
				for(int i = 0; i < grandChildren.Count; i++) {
					queue.Enqueue(grandChildren[i]);
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Reads the first child, then follows sibling links until GetSibling reports a nonzero status;
	/// returns null when there is no first child.
	/// </summary>
	private static List<uint> GetChildren(uint deviceHandle) {
		uint child;
		int status = HidCapsSource.GetChild(out child, deviceHandle, 0);
		if(status != 0) return null;
		List<uint> result = new List<uint>();
		result.Add(child);
		while(true) {
			status = HidCapsSource.GetSibling(out child, child, 0);
			if(status != 0) return result;
			result.Add(child);
		}
	}

	/// <summary>
	/// Returns an empty string when either the size query or the id query fails, or when the id is
	/// empty; callers treat that empty string as the end of their walk.
	/// </summary>
	private static string GetDeviceId(uint deviceHandle) {
		uint length;
		if(HidCapsSource.GetDeviceIdSize(out length, deviceHandle, 0) != 0) return string.Empty;
		if(length == 0) return string.Empty;
		length++; // add 1 for null terminator
		int size = (int)length * Marshal.SystemDefaultCharSize;
		IntPtr buffer = Marshal.AllocHGlobal(size);
		try {
			int status = HidCapsSource.GetDeviceId(deviceHandle, buffer, (int)length, 0);
			if(status != 0) return string.Empty;
			return Marshal.PtrToStringUni(buffer, (int)length - 1);
		} finally {
			Marshal.FreeHGlobal(buffer);
		}
	}

	/// <summary>
	/// deviceName stays empty unless a friendly-name entry matches the found handle; an exception
	/// clears isBluetooth so the device is treated as not Bluetooth.
	/// </summary>
	private static void CheckForBluetooth(uint deviceHandle, ref List<DeviceNameEntry> names, out bool isBluetooth, out string deviceName) {
		deviceName = string.Empty;
		try {
			uint bluetoothHandle;
			if(!TryGetBluetoothHandle(deviceHandle, ref names, out isBluetooth, out bluetoothHandle)) return;
			if(names == null) return;
			for(int i = 0; i < names.Count; i++) {
				if(names[i].DeviceHandle == bluetoothHandle) {
					deviceName = names[i].FriendlyName;
					return;
				}
			}
		} catch {
			isBluetooth = false;
		}
	}

	/// <summary>
	/// Sets isBluetooth as soon as a BTHENUM ancestor is found, even when it then returns false
	/// because the name or sibling search fails.
	/// </summary>
	private static bool TryGetBluetoothHandle(uint deviceHandle, ref List<DeviceNameEntry> names, out bool isBluetooth, out uint bluetoothHandle) {
		isBluetooth = false;
		bluetoothHandle = 0;

		string parentId;
		uint parentHandle;
		if(FindInParents(deviceHandle, BluetoothEnumeratorPrefix, out parentId, out parentHandle)) { // bluetooth device
			isBluetooth = true;
			// Filling names only when the list is empty means the Bluetooth class is enumerated at
			// most once per load, unless it yields no entries, in which case each Bluetooth device
			// retries it.
			if(names.Count == 0) {
				PopulateDeviceNames(names);
			}

			string deviceName;
			uint hubHandle;
			if(ParseForDeviceName(parentId, out deviceName) && ParseForHubHandle(parentHandle, deviceName, out hubHandle)) {
				bluetoothHandle = hubHandle;
				return true;
			}
		}
		return false;
	}

	private static bool FindInParents(uint deviceHandle, string prefix, out string deviceId, out uint parentHandle) {
		deviceId = string.Empty;
		parentHandle = 0;
		uint parent;
		// Walks upward one parent at a time from deviceHandle, stopping at the top of the tree or
		// at an ancestor whose id cannot be read. Only ancestors are tested, never the device
		// itself.
		for(uint current = deviceHandle; HidCapsSource.GetParent(out parent, current, 0) == 0; current = parent) {
			string id = GetDeviceId(parent);
			if(id == string.Empty) break;
			if(id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
				deviceId = id;
				parentHandle = parent;
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Takes the text after the last backslash, cuts it at the last underscore, then keeps what
	/// follows the last ampersand. Example: "X\ab&amp;cd&amp;ef01_2" gives "ab&amp;cd&amp;ef01_2",
	/// then "ab&amp;cd&amp;ef01", then "ef01". Each separator must be neither first nor last in its
	/// piece, and a result of one character or less fails.
	/// </summary>
	private static bool ParseForDeviceName(string deviceId, out string deviceName) {
		deviceName = null;
		if(string.IsNullOrEmpty(deviceId)) return false;

		int i = deviceId.LastIndexOf('\\');
		if(i <= 0 || i >= deviceId.Length - 1) return false;
		string name = deviceId.Substring(i + 1);
		i = name.LastIndexOf('_');
		if(i <= 0 || i >= name.Length - 1) return false;
		name = name.Substring(0, i);
		i = name.LastIndexOf('&');
		if(i <= 0 || i >= name.Length - 1) return false;
		name = name.Substring(i + 1);
		if(name.Length <= 1) return false;
		deviceName = name;
		return true;
	}

	/// <summary>
	/// Searches the other children of deviceHandle's parent for one whose id ends with deviceName,
	/// ignoring case, and returns that sibling's handle. deviceHandle is skipped only when it is
	/// the first child, and an unreadable id ends the search with false.
	/// </summary>
	private static bool ParseForHubHandle(uint deviceHandle, string deviceName, out uint hubHandle) {
		hubHandle = 0;
		if(string.IsNullOrEmpty(deviceName)) return false;

		uint parent;
		int status = HidCapsSource.GetParent(out parent, deviceHandle, 0); // first get the parent so we can get the children
		if(status != 0) return false;

		uint firstChild;
		status = HidCapsSource.GetChild(out firstChild, parent, 0);
		if(status != 0) return false;

		uint sibling = firstChild;
		if(sibling == deviceHandle) {
			status = HidCapsSource.GetSibling(out sibling, sibling, 0);
			if(status != 0) return false;
		}

		do {
			string id = GetDeviceId(sibling);
			if(id == string.Empty) return false;
			if(id.EndsWith(deviceName, StringComparison.OrdinalIgnoreCase)) {
				hubHandle = sibling;
				return true;
			}
			status = HidCapsSource.GetSibling(out sibling, sibling, 0);
		} while(status == 0);
		return false;
	}

	/// <summary>
	/// Opens the device and reads its serial number. A device that cannot be opened returns false.
	/// A device with an empty serial, or with a serial that does not parse as a Bluetooth address,
	/// returns true without any Bluetooth lookup. Otherwise the result is the Connected flag of the
	/// native Bluetooth record with that address, or false when no record matches.
	/// </summary>
	private static bool IsHidDevice(string path, bool checkDescriptor = true) {
		bool isReady = false;
		IntPtr handle = IntPtr.Zero;
		string serialNumber = string.Empty;
		try {
			handle = DeviceCapabilities2.OpenHandle(path, Toggle.Off, GenericReadWrite, DeviceShareMode.ShareRead | DeviceShareMode.ShareWrite);
			if(handle != IntPtr.Zero) {
				serialNumber = DeviceCapabilities2.GetSerialNumber(handle);
				isReady = true;
			}
		} catch {
			// The handle is closed here because the finally further down covers only the later
			// block.
			if(handle != IntPtr.Zero) DeviceCapabilities2.CloseHandle(handle);
			return false;
		}
		if(!isReady) return false;
		if(string.IsNullOrEmpty(serialNumber)) {
			if(handle != IntPtr.Zero) DeviceCapabilities2.CloseHandle(handle);
			return true;
		}

		NativeInterop.BluetoothAddress address = NativeInterop.BluetoothAddress.Parse(serialNumber, out isReady);
		if(!isReady) {
			if(handle != IntPtr.Zero) DeviceCapabilities2.CloseHandle(handle);
			return true;
		}

		bool result = false;
		try {
			// Enumerates into the shared static _searchParams and _deviceInfo, so two of these checks
			// must not run at once.
			IntPtr enumHandle = NativeInterop.BluetoothFindFirstDevice(ref _searchParams, ref _deviceInfo);
			while(enumHandle != IntPtr.Zero) {
				if(_deviceInfo.Address.Equals(ref address)) {
					result = _deviceInfo.Connected;
					NativeInterop.BluetoothFindDeviceClose(enumHandle);
					// The input-report read that follows does not change result, so a disconnected
					// device still returns false.
					if(checkDescriptor && !result) {
						HidCaps caps = DeviceCapabilities2.GetCaps(handle);
						if(caps.InputReportByteLength > 0) {
							int length = caps.InputReportByteLength;
							IntPtr data = Marshal.AllocHGlobal(length);
							try {
								if(!HidCapsSource.GetInputReport(handle, data, length)) {
									// Some devices return an error, so try a second time
									Marshal.WriteByte(data, 1);
									HidCapsSource.GetInputReport(handle, data, length);
								}
							} catch {
							} finally {
								Marshal.FreeHGlobal(data);
							}
						}
					}
					break;
				}
				// Reaching the end of the native list without a match leaves result false.
				if(!NativeInterop.BluetoothFindNextDevice(enumHandle, ref _deviceInfo)) {
					NativeInterop.BluetoothFindDeviceClose(enumHandle);
					break;
				}
			}
		} catch {
		} finally {
			if(handle != IntPtr.Zero) {
				DeviceCapabilities2.CloseHandle(handle);
			}
		}
		return result;
	}

	/// <summary>
	/// Size must be set before EnumDeviceInfo accepts the struct; callers reuse one instance across
	/// iterations, and each enumeration call overwrites its other fields.
	/// </summary>
	private static HidCapsSource.DeviceInfoData CreateDeviceInfoData() {
		HidCapsSource.DeviceInfoData data = default(HidCapsSource.DeviceInfoData);
		data.Size = data.StructSize;
		data.DevInst = 0;
		data.ClassGuid = Guid.Empty;
		data.Reserved = IntPtr.Zero;
		return data;
	}

	/// <summary>
	/// Returns null when the detail query fails; callers compare or store that null as the path.
	/// </summary>
	private static string GetDevicePath(IntPtr deviceInfoSet, HidCapsSource.InterfaceData interfaceData) {
		int requiredSize = 0;
		// Size is the fixed header size the API checks, not the buffer length: 4 plus one
		// character in 32-bit processes and 8 in 64-bit ones, because of structure packing.
		HidCapsSource.PropertyBuffer detail = new HidCapsSource.PropertyBuffer {
			Size = IntPtr.Size == 4 ? 4 + Marshal.SystemDefaultCharSize : 8
		};
		// first call with an empty buffer to get the required buffer size
		HidCapsSource.GetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, IntPtr.Zero, 0, ref requiredSize, IntPtr.Zero);
		if(!HidCapsSource.GetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, ref detail, requiredSize, ref requiredSize, IntPtr.Zero)) {
			return null;
		}
		return detail.DevicePath;
	}

	/// <summary>
	/// Returns the literal "FAILED" when the instance id cannot be read, so InstanceId is never
	/// null here.
	/// </summary>
	private static string GetInstanceId(IntPtr deviceInfoSet, ref HidCapsSource.DeviceInfoData deviceInfo) {
		IntPtr buffer = Marshal.AllocHGlobal(HidCapsSource.InstanceIdBufferSize);
		uint requiredSize;
		bool success = HidCapsSource.GetDeviceInstanceId(deviceInfoSet, ref deviceInfo, buffer, (uint)HidCapsSource.MaxDeviceIdLength, out requiredSize);
		string instanceId = success ? Marshal.PtrToStringUni(buffer, (int)requiredSize) : "FAILED";
		Marshal.FreeHGlobal(buffer);
		return instanceId;
	}

	/// <summary>
	/// Guid.Empty marks the GUID as not yet fetched; once filled, it is reused for every later
	/// enumeration.
	/// </summary>
	private static Guid HidGuid {
		get {
			if(_hidGuid.Equals(Guid.Empty)) {
				HidCapsSource.GetHidGuid(ref _hidGuid);
			}
			return _hidGuid;
		}
	}

	private static string GetDeviceDescription(IntPtr deviceInfoSet, ref HidCapsSource.DeviceInfoData deviceInfo) {
		return GetRegistryProperty(deviceInfoSet, ref deviceInfo, SpdrpDeviceDesc);
	}

	private static string GetFriendlyName(IntPtr deviceInfoSet, ref HidCapsSource.DeviceInfoData deviceInfo) {
		return GetRegistryProperty(deviceInfoSet, ref deviceInfo, SpdrpFriendlyName);
	}

	private static string GetLocationInformation(IntPtr deviceInfoSet, ref HidCapsSource.DeviceInfoData deviceInfo) {
		return GetRegistryProperty(deviceInfoSet, ref deviceInfo, SpdrpLocationInformation);
	}

	private static string GetManufacturer(IntPtr deviceInfoSet, ref HidCapsSource.DeviceInfoData deviceInfo) {
		return GetRegistryProperty(deviceInfoSet, ref deviceInfo, SpdrpMfg);
	}

	/// <summary>
	/// Uses a two-call pattern in which the first call, with no buffer, only reports requiredSize.
	/// Returns null when that size is 0 and an empty string when the second read fails.
	/// </summary>
	private static string GetRegistryProperty(IntPtr deviceInfoSet, ref HidCapsSource.DeviceInfoData deviceInfo, int property) {
		int requiredSize = 0;
		int regType = 0;
		HidCapsSource.GetDeviceRegistryProperty(deviceInfoSet, ref deviceInfo, property, ref regType, IntPtr.Zero, 0, ref requiredSize);
		if(requiredSize == 0) {
			return null;
		}
		int size = requiredSize;
		IntPtr buffer = Marshal.AllocHGlobal(size);
		bool success = HidCapsSource.GetDeviceRegistryProperty(deviceInfoSet, ref deviceInfo, property, ref regType, buffer, size, ref requiredSize);
		string value = success ? UnicodeStringReader.ReadUnicodeString(buffer, size) : string.Empty;
		Marshal.FreeHGlobal(buffer);
		return value;
	}

	/// <summary>
	/// Returns null on Windows versions with a major number of 5 or below, so the registry
	/// description is used there.
	/// </summary>
	private static string GetBusReportedDescription(IntPtr deviceInfoSet, ref HidCapsSource.DeviceInfoData deviceInfo) {
		if(Environment.OSVersion.Version.Major <= 5) {
			return null;
		}
		ulong propertyType = 0;
		int requiredSize = 0;
		HidCapsSource.GetDeviceProperty(deviceInfoSet, ref deviceInfo, ref HidCapsSource.BusReportedDeviceDescKey, ref propertyType, IntPtr.Zero, 0, ref requiredSize, 0);
		// Null when the property is absent, so the caller falls back to the registry description.
		if(requiredSize == 0) {
			return null;
		}
		int size = requiredSize;
		IntPtr buffer = Marshal.AllocHGlobal(size);
		bool success = HidCapsSource.GetDeviceProperty(deviceInfoSet, ref deviceInfo, ref HidCapsSource.BusReportedDeviceDescKey, ref propertyType, buffer, size, ref requiredSize, 0);
		string value = success ? UnicodeStringReader.ReadUnicodeString(buffer, size) : null;
		Marshal.FreeHGlobal(buffer);
		return value;
	}

	/// <summary>
	/// Device description and location information cache entry
	/// </summary>
	public struct DeviceEntry {
		/// <summary>
		/// On Windows, the device file path
		/// </summary>
		public string DevicePath;

		/// <summary>
		/// Normalized copy of the device path, used by the lookups by key; DevicePath keeps the raw
		/// form passed to DeviceCapabilities2.
		/// </summary>
		public string Path;

		/// <summary>
		/// Device instance id (for PnP functions)
		/// </summary>
		public string InstanceId;

		public string Description;
		public string Manufacturer;
		public string LocationInfo;

		/// <summary>
		/// Both stay -1 unless ParseLocationInfo finds both markers.
		/// </summary>
		public int HubNumber;
		public int PortNumber;

		public bool IsBluetoothDevice;
		public string BluetoothDeviceName;

		public DeviceEntry(string path, string instanceId, string description, string manufacturer, string locationInfo, bool isBluetoothDevice, string bluetoothDeviceName) {
			this.DevicePath = path;
			this.Path = PathUtility.NormalizePath(path);
			this.InstanceId = instanceId;
			this.Description = description;
			this.Manufacturer = manufacturer;
			this.LocationInfo = locationInfo;
			this.PortNumber = -1;
			this.HubNumber = -1;
			this.IsBluetoothDevice = isBluetoothDevice;
			this.BluetoothDeviceName = bluetoothDeviceName;
			ParseLocationInfo();
		}

		/// <summary>
		/// Needs both "port_#" and "hub_#"; each number is read from the four characters after its
		/// marker. Example: "Port_#0003.Hub_#0001" gives port 3 and hub 1. If a four-character slot
		/// is not a number, TryParse writes 0 over the -1.
		/// </summary>
		private void ParseLocationInfo() {
			if(string.IsNullOrEmpty(LocationInfo)) return;
			int portIndex = LocationInfo.IndexOf("port_#", StringComparison.OrdinalIgnoreCase);
			int hubIndex = LocationInfo.IndexOf("hub_#", StringComparison.OrdinalIgnoreCase);
			if(portIndex < 0 || hubIndex < 0) return;
			int.TryParse(LocationInfo.Substring(portIndex + 6, 4), out PortNumber);
			int.TryParse(LocationInfo.Substring(hubIndex + 5, 4), out HubNumber);
		}
	}

	/// <summary>
	/// Row in the flat hub tree. Hub rows have ParentIndex -1 and a location string; descendant
	/// rows store the index of their hub row and a null location.
	/// </summary>
	private struct HubNode {
		public int ParentIndex;
		public uint DeviceHandle;
		public string HubLocationInfo;

		public HubNode(int parentIndex, uint deviceInstanceHandle, string locationInfo) {
			this.ParentIndex = parentIndex;
			this.DeviceHandle = deviceInstanceHandle;
			this.HubLocationInfo = locationInfo;
		}
	}

	/// <summary>
	/// Bluetooth devnode handle paired with its friendly name; a null name is stored as an empty
	/// string.
	/// </summary>
	private struct DeviceNameEntry {
		public readonly uint DeviceHandle;
		public readonly string FriendlyName;

		public DeviceNameEntry(uint deviceInstanceHandle, string friendlyName) {
			this.DeviceHandle = deviceInstanceHandle;
			this.FriendlyName = friendlyName == null ? string.Empty : friendlyName;
		}
	}
}
