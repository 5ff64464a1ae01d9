/*
 * Scans the HID device interfaces through native enumeration calls and turns each one into a
 * DeviceInfo2 record. Each record holds the interface path, identifying strings, and the hub and
 * port parsed from the location text of its parent hub. Each scan first builds a flat table of hub
 * nodes and their descendant device instances, then matches every HID interface's device instance
 * against that table to find its hub. Devices with an ancestor whose ID starts with the Bluetooth
 * enumerator prefix get a driver name from a friendly-name table, which is filled on demand, and
 * they are dropped when the connection check rejects them. Results live in shared static lists
 * that each scan clears and refills, so earlier results change under callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Utils.Classes.Data;
#pragma warning disable 649

internal class UsbDeviceScanner
{
	private const string BluetoothEnumeratorPrefix = "BTHENUM";

	/// <summary>
	/// Cached class GUID. It stays Guid.Empty until HidGuid loads it.
	/// </summary>
	private static Guid hidGuid;

	private static List<HidDevice> hidDevices;

	/// <summary>
	/// Reused node table that each scan clears and refills.
	/// </summary>
	private static List<DeviceNode> deviceNodes;

	/// <summary>
	/// The list object that every scan returns. Anyone holding an earlier result sees it cleared
	/// and refilled.
	/// </summary>
	private static List<DeviceInfo2> deviceInfos;

	/// <summary>
	/// Friendly-name table for one scan, filled on demand by the first Bluetooth device that finds
	/// it empty.
	/// </summary>
	private static List<DeviceProperty> deviceProperties;

	/// <summary>
	/// Search filter shared by CountDevices and the Bluetooth connection check.
	/// </summary>
	private static NativeDeviceApi.DeviceNotifyFilter notifyFilter;

	/// <summary>
	/// Structured buffer that the connection check passes to each search call. Each step overwrites
	/// it with the current entry.
	/// </summary>
	private static NativeDeviceApi.NativeBufferSpec bufferSpec;

	/// <summary>
	/// Raw buffer used only by CountDevices.
	/// </summary>
	private static NativeBuffer notifyBuffer;

	/// <summary>
	/// Guid.Empty marks a value that is not loaded yet. The native lookup fills hidGuid on first
	/// use, and it is called again on later reads if it left the value empty.
	/// </summary>
	private static Guid HidGuid
	{
		get
		{
			if (hidGuid.Equals(Guid.Empty))
			{
				NativeMethods2.GetHidGuid(ref hidGuid);
			}
			return hidGuid;
		}
	}

	/// <summary>
	/// Prepares the shared search filter, the structured buffer spec and a raw buffer sized from
	/// that spec. The filter asks for authenticated, remembered and connected entries but not
	/// unknown ones, and its size field comes from the marshalled struct size.
	/// </summary>
	static UsbDeviceScanner()
	{
		hidGuid = Guid.Empty;
		hidDevices = new List<HidDevice>();
		deviceNodes = new List<DeviceNode>();
		deviceInfos = new List<DeviceInfo2>();
		deviceProperties = new List<DeviceProperty>();
		NativeDeviceApi.DeviceNotifyFilter filter;
		filter = default(NativeDeviceApi.DeviceNotifyFilter);
		filter.size = (uint)Marshal.SizeOf(typeof(NativeDeviceApi.DeviceNotifyFilter));
		filter.returnAuthenticated = true;
		filter.returnRemembered = true;
		filter.returnUnknown = false;
		filter.returnConnected = true;
		filter.handle = IntPtr.Zero;
		notifyFilter = filter;
		bufferSpec = NativeDeviceApi.NativeBufferSpec.CreateDefaultHeader();
		notifyBuffer = new NativeBuffer((int)bufferSpec.Size);
		// The spec's size value is written into the new raw buffer before any search uses it.
		notifyBuffer.Write(bufferSpec.Size, 0);
	}

	/// <summary>
	/// Walks every interface of every device in the HID class set and compares each interface path
	/// with devicePath using ordinal, case-sensitive equality. Both loops stop at the first match,
	/// and the set is destroyed either way. A set handle of -1 means the set could not be opened,
	/// which gives false.
	/// </summary>
	public static bool HasDeviceNamed(string devicePath)
	{
		bool found = false;
		Guid guid = HidGuid;
		IntPtr deviceInfoSet = NativeMethods2.GetClassDevs(ref guid, null, 0, 18);
		if (deviceInfoSet.ToInt64() != -1)
		{
			NativeMethods2.DevInfoData devInfo = CreateDevInfoData();
			int deviceIndex = 0;
			while (NativeMethods2.EnumDeviceInfo(deviceInfoSet, deviceIndex, ref devInfo))
			{
				deviceIndex++;
				NativeMethods2.DeviceInterfaceData interfaceData = default(NativeMethods2.DeviceInterfaceData);
				// The size field is set once, and the same struct is refilled for each interface
				// index.
				interfaceData.Size = Marshal.SizeOf(interfaceData);
				int interfaceIndex = 0;
				while (NativeMethods2.EnumDeviceInterfaces(deviceInfoSet, ref devInfo, ref guid, interfaceIndex, ref interfaceData))
				{
					interfaceIndex++;
					if (devicePath == GetInterfaceDevicePath(deviceInfoSet, interfaceData))
					{
						found = true;
						break;
					}
				}
				if (found)
				{
					break;
				}
			}
			NativeMethods2.DestroyDeviceInfoList(deviceInfoSet);
		}
		return found;
	}

	/// <summary>
	/// Runs a fresh scan and returns the shared static list itself. A later scan from any method
	/// here clears and refills the same object the caller holds.
	/// </summary>
	public static IList<DeviceInfo2> GetDeviceInfos()
	{
		return EnumerateDeviceInfos();
	}

	/// <summary>
	/// Searches the given list with the caller's comparison. When nothing matches, FirstOrDefault
	/// yields a default DeviceInfo2 whose DevicePath is null, and ToDeviceEntry turns that into
	/// null.
	/// </summary>
	public static HidDevice FindDeviceInfo(IList<DeviceInfo2> infos, string devicePath, StringComparison comparison)
	{
		if (infos == null)
		{
			return null;
		}
		return ToDeviceEntry(infos.FirstOrDefault(delegate(DeviceInfo2 info)
		{
			return info.DevicePath.Equals(devicePath, comparison);
		}));
	}

	/// <summary>
	/// Returns null for an entry without a device path, and also for any exception thrown while
	/// building the HidDevice.
	/// </summary>
	public static HidDevice ToDeviceEntry(DeviceInfo2 info)
	{
		try
		{
			if (string.IsNullOrEmpty(info.DevicePath))
			{
				return null;
			}
			return new HidDevice(info.InstanceId, info.Description, info.HardwareId, info.ClassName, info.HubNumber, info.PortNumber, info.IsHub, info.Driver);
		}
		catch (Exception)
		{
			return null;
		}
	}

	/// <summary>
	/// Runs a full scan and returns the first entry whose path equals devicePath exactly, or null
	/// if there is none.
	/// </summary>
	public static HidDevice FindDeviceByName(string devicePath)
	{
		return EnumerateEntriesByName(devicePath).FirstOrDefault();
	}

	/// <summary>
	/// The scan runs when this is called, but the projection into HidDevice is deferred, so
	/// enumerating the result after another scan reads the refilled shared list. Unlike
	/// ToDeviceEntry, this does not filter out entries without a path and does not catch
	/// exceptions.
	/// </summary>
	public static IEnumerable<HidDevice> GetAllDeviceEntries()
	{
		return EnumerateDeviceInfos().Select(delegate(DeviceInfo2 info)
		{
			return new HidDevice(info.InstanceId, info.Description, info.HardwareId, info.ClassName, info.HubNumber, info.PortNumber, info.IsHub, info.Driver);
		});
	}

	public static IEnumerable<HidDevice> EnumerateEntriesByName(string devicePath)
	{
		return EnumerateDeviceInfos().Where(delegate(DeviceInfo2 info)
		{
			return info.DevicePath == devicePath;
		}).Select(delegate(DeviceInfo2 info)
		{
			return new HidDevice(info.InstanceId, info.Description, info.HardwareId, info.ClassName, info.HubNumber, info.PortNumber, info.IsHub, info.Driver);
		});
	}

	/// <summary>
	/// Keeps entries whose cTgXqoVaoORpiNHErqhbyiTRavFeA.tfVZnWeIMlpqTsKLCETnfEnMoGWsA equals
	/// hubNumber and whose cTgXqoVaoORpiNHErqhbyiTRavFeA.UHcAheeYOaiPiaasPmilirVthtib is in
	/// portNumbers. Calling with no ports passes an empty array, so nothing matches.
	/// </summary>
	public static IEnumerable<HidDevice> GetEntriesByHubPorts(int hubNumber, params int[] portNumbers)
	{
		return from device in EnumerateDeviceInfos().Select(delegate(DeviceInfo2 info)
			{
				return new HidDevice(info.InstanceId, info.Description, info.HardwareId, info.ClassName, info.HubNumber, info.PortNumber, info.IsHub, info.Driver);
			})
			where device.cTgXqoVaoORpiNHErqhbyiTRavFeA.tfVZnWeIMlpqTsKLCETnfEnMoGWsA == hubNumber && portNumbers.Contains(device.cTgXqoVaoORpiNHErqhbyiTRavFeA.UHcAheeYOaiPiaasPmilirVthtib)
			select device;
	}

	/// <summary>
	/// Same filter as GetEntriesByHubPorts without the port test. The scan runs now, and the
	/// filtering is deferred.
	/// </summary>
	public static IEnumerable<HidDevice> GetEntriesByHub(int hubNumber)
	{
		return from device in EnumerateDeviceInfos().Select(delegate(DeviceInfo2 info)
			{
				return new HidDevice(info.InstanceId, info.Description, info.HardwareId, info.ClassName, info.HubNumber, info.PortNumber, info.IsHub, info.Driver);
			})
			where device.cTgXqoVaoORpiNHErqhbyiTRavFeA.tfVZnWeIMlpqTsKLCETnfEnMoGWsA == hubNumber
			select device;
	}

	/// <summary>
	/// Runs a full scan and stops at the first HidDevice that reports IsConnected. Returns false
	/// when the scan finds nothing.
	/// </summary>
	public static bool HasConnectedDevice()
	{
		foreach (HidDevice device in GetAllDeviceEntries())
		{
			if (device.IsConnected)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Uses the filter and raw buffer built in the static constructor.
	/// </summary>
	public static int CountDevices()
	{
		return CountEnumeratedDevices(ref notifyFilter, notifyBuffer);
	}

	/// <summary>
	/// Each search result is written into buffer, and an entry counts when the int read at offset
	/// 20 is positive. A zero first handle gives 0. The search is closed when the next-device call
	/// fails, and any exception returns the count reached so far.
	/// </summary>
	public static int CountEnumeratedDevices(ref NativeDeviceApi.DeviceNotifyFilter filter, NativeBuffer buffer)
	{
		int count = 0;
		try
		{
			IntPtr search = NativeDeviceApi.BluetoothFindFirstDevice(ref filter, (IntPtr)buffer);
			while (search != IntPtr.Zero)
			{
				if (buffer.ReadInt(20) > 0)
				{
					count++;
				}
				if (!NativeDeviceApi.BluetoothFindNextDevice(search, (IntPtr)buffer))
				{
					NativeDeviceApi.BluetoothFindDeviceClose(search);
					break;
				}
			}
		}
		catch (Exception)
		{
		}
		return count;
	}

	/// <summary>
	/// Clears the shared result list and builds the hub node table. Then, for each interface of
	/// each HID-class device, it gathers the path and identity strings, finds the hub location,
	/// resolves Bluetooth status and driver, and appends a record unless the Bluetooth check
	/// rejects it.
	/// </summary>
	private static IList<DeviceInfo2> EnumerateDeviceInfos()
	{
		hidDevices.Clear();
		deviceInfos.Clear();
		Guid guid = HidGuid;
		// A handle value of -1 is the failure result. In that case the cleared list is returned
		// empty.
		IntPtr deviceInfoSet = NativeMethods2.GetClassDevs(ref guid, null, 0, 18);
		if (deviceInfoSet.ToInt64() != -1)
		{
			NativeMethods2.DevInfoData devInfo = CreateDevInfoData();
			int deviceIndex = 0;
			deviceNodes.Clear();
			CollectDeviceNodes(deviceNodes);
			List<DeviceNode> nodes = deviceNodes;
			deviceProperties.Clear();
			List<DeviceProperty> properties = deviceProperties;
			while (NativeMethods2.EnumDeviceInfo(deviceInfoSet, deviceIndex, ref devInfo))
			{
				deviceIndex++;
				NativeMethods2.DeviceInterfaceData interfaceData = default(NativeMethods2.DeviceInterfaceData);
				interfaceData.Size = interfaceData.StructSize;
				int interfaceIndex = 0;
				while (NativeMethods2.EnumDeviceInterfaces(deviceInfoSet, ref devInfo, ref guid, interfaceIndex, ref interfaceData))
				{
					interfaceIndex++;
					string devicePath = GetInterfaceDevicePath(deviceInfoSet, interfaceData);
					string description = GetDeviceInstanceId(deviceInfoSet, ref devInfo);
					// Falls back to the registry description only when the bus-reported lookup
					// returns null. An empty string from that lookup is kept.
					string hardwareId = GetBusReportedDescription(deviceInfoSet, ref devInfo) ?? GetDeviceDescription(deviceInfoSet, ref devInfo);
					string className = GetManufacturer(deviceInfoSet, ref devInfo);
					string locationInfo = string.Empty;
					uint devInst = (uint)devInfo.DevInst;
					int nodeCount = nodes.Count;
					// Finds this device instance in the node table and takes its parent's
					// DeviceName, which is the hub's location text. Each hub records all its
					// descendants, so a device behind nested hubs appears under several hubs and
					// the first match in table order wins. A match on a hub root (ParentIndex -1)
					// logs an error and the search goes on. No match leaves locationInfo empty, so
					// hub and port stay -1.
					for (int i = 0; i < nodeCount; i++)
					{
						if (nodes[i].InstanceNumber == devInst)
						{
							int parentIndex = nodes[i].ParentIndex;
							if (parentIndex < 0 || parentIndex >= nodeCount)
							{
								Logger.LogError("USB device index out of range.");
							}
							else
							{
								locationInfo = nodes[parentIndex].DeviceName;
								break;
							}
						}
					}
					bool isBluetooth;
					string driver;
					GetBluetoothDriver(devInst, ref properties, out isBluetooth, out driver);
					bool skip = false;
					if (isBluetooth)
					{
						// Bluetooth entries survive only when the connection check accepts them.
						// Non-Bluetooth entries are always kept.
						skip = !IsBluetoothDeviceConnected(devicePath, true);
					}
					if (!skip)
					{
						// Arguments are positional. devicePath becomes InstanceId (and, through
						// the normalizer, DevicePath), the instance-id string becomes Description,
						// and isBluetooth fills IsHub.
						deviceInfos.Add(new DeviceInfo2(devicePath, description, hardwareId, className, locationInfo, isBluetooth, driver));
					}
				}
			}
			NativeMethods2.DestroyDeviceInfoList(deviceInfoSet);
		}
		return deviceInfos;
	}

	/// <summary>
	/// For each hub interface, appends a root node (ParentIndex -1) holding its location text,
	/// followed by one node for every descendant instance, each pointing at that root's index.
	/// Example: hub H with child A and grandchild B gives [H(-1), A(0), B(0)]. Nodes are only
	/// appended, so the caller clears the list first.
	/// </summary>
	private static void CollectDeviceNodes(List<DeviceNode> nodes)
	{
		Guid guid = NativeMethods2.UsbHubInterfaceGuid;
		IntPtr deviceInfoSet = NativeMethods2.GetClassDevs(ref guid, null, 0, 18);
		if (deviceInfoSet.ToInt64() != -1)
		{
			NativeMethods2.DevInfoData devInfo = CreateDevInfoData();
			int deviceIndex = 0;
			while (NativeMethods2.EnumDeviceInfo(deviceInfoSet, deviceIndex, ref devInfo))
			{
				deviceIndex++;
				NativeMethods2.DeviceInterfaceData interfaceData = default(NativeMethods2.DeviceInterfaceData);
				interfaceData.Size = interfaceData.StructSize;
				int interfaceIndex = 0;
				while (NativeMethods2.EnumDeviceInterfaces(deviceInfoSet, ref devInfo, ref guid, interfaceIndex, ref interfaceData))
				{
					interfaceIndex++;
					string locationInformation = GetLocationInformation(deviceInfoSet, ref devInfo);
					nodes.Add(new DeviceNode(-1, (uint)devInfo.DevInst, locationInformation));
					int parentIndex = nodes.Count - 1;
					List<uint> descendants = GetDescendants((uint)devInfo.DevInst);
					if (descendants != null)
					{
						for (int i = 0; i < descendants.Count; i++)
						{
							nodes.Add(new DeviceNode(parentIndex, descendants[i], null));
						}
					}
				}
			}
			NativeMethods2.DestroyDeviceInfoList(deviceInfoSet);
		}
	}

	/// <summary>
	/// Appends one entry per device in that class set, keyed by device instance and holding its
	/// friendly name. Null names become empty strings.
	/// </summary>
	private static List<DeviceProperty> CollectDeviceProperties(List<DeviceProperty> properties)
	{
		Guid guid = NativeMethods2.BluetoothClassGuid;
		IntPtr deviceInfoSet = NativeMethods2.GetClassDevs(ref guid, null, 0, 2);
		if (deviceInfoSet.ToInt64() != -1)
		{
			NativeMethods2.DevInfoData devInfo = CreateDevInfoData();
			int deviceIndex = 0;
			while (NativeMethods2.EnumDeviceInfo(deviceInfoSet, deviceIndex, ref devInfo))
			{
				deviceIndex++;
				properties.Add(new DeviceProperty((uint)devInfo.DevInst, GetFriendlyName(deviceInfoSet, ref devInfo)));
			}
			NativeMethods2.DestroyDeviceInfoList(deviceInfoSet);
		}
		return properties;
	}

	/// <summary>
	/// Breadth-first walk below devInst: direct children first, then each deeper level in turn.
	/// devInst itself is not included. Returns null only when devInst has no child at all.
	/// </summary>
	private static List<uint> GetDescendants(uint devInst)
	{
		List<uint> children = GetChildren(devInst);
		if (children == null)
		{
			return null;
		}
		Queue<uint> queue = new Queue<uint>(children);
		List<uint> descendants = new List<uint>();
		while (queue.Count > 0)
		{
			uint current = queue.Dequeue();
			descendants.Add(current);
			List<uint> grandChildren = GetChildren(current);
			if (grandChildren != null)
			{
				for (int i = 0; i < grandChildren.Count; i++)
				{
					queue.Enqueue(grandChildren[i]);
				}
			}
		}
		return descendants;
	}

	/// <summary>
	/// Returns the first child followed by its siblings in native order, stopping at the first
	/// non-zero status. Returns null when the first-child call fails.
	/// </summary>
	private static List<uint> GetChildren(uint devInst)
	{
		uint child;
		if (NativeMethods2.GetChild(out child, devInst, 0u) != 0)
		{
			return null;
		}
		List<uint> children = new List<uint>();
		children.Add(child);
		while (NativeMethods2.GetSibling(out child, child, 0u) == 0)
		{
			children.Add(child);
		}
		return children;
	}

	/// <summary>
	/// Queries the ID length, adds one for the terminator and reads the ID into a buffer of that
	/// many characters. Any non-zero status, or a zero length, gives string.Empty, which callers
	/// treat as a stop signal. The buffer is freed on every path.
	/// </summary>
	private static string GetDeviceIdString(uint devInst)
	{
		uint length;
		if (NativeMethods2.GetDeviceIdSize(out length, devInst, 0u) != 0)
		{
			return string.Empty;
		}
		if (length == 0)
		{
			return string.Empty;
		}
		length++;
		IntPtr buffer = Marshal.AllocHGlobal((int)length * Marshal.SystemDefaultCharSize);
		try
		{
			if (NativeMethods2.GetDeviceId(devInst, buffer, (int)length, 0u) != 0)
			{
				return string.Empty;
			}
			return StringMarshal.PtrToStringUni(buffer, (int)length);
		}
		finally
		{
			Marshal.FreeHGlobal(buffer);
		}
	}

	/// <summary>
	/// driver stays empty unless a sibling instance is found and its key is present in the property
	/// table. Any exception resets isBluetooth to false, so the device is treated as non-Bluetooth.
	/// </summary>
	private static void GetBluetoothDriver(uint devInst, ref List<DeviceProperty> properties, out bool isBluetooth, out string driver)
	{
		driver = string.Empty;
		try
		{
			uint propertyInstance;
			if (!TryFindBluetoothPropertyInstance(devInst, ref properties, out isBluetooth, out propertyInstance))
			{
				return;
			}
			if (properties == null)
			{
				return;
			}
			for (int i = 0; i < properties.Count; i++)
			{
				if (properties[i].PropertyKey == propertyInstance)
				{
					driver = properties[i].PropertyValue;
					break;
				}
			}
		}
		catch
		{
			isBluetooth = false;
		}
	}

	/// <summary>
	/// isBluetooth becomes true as soon as an ancestor ID starts with the prefix, even if the later
	/// address or sibling lookup fails and false is returned.
	/// </summary>
	private static bool TryFindBluetoothPropertyInstance(uint devInst, ref List<DeviceProperty> properties, out bool isBluetooth, out uint propertyInstance)
	{
		isBluetooth = false;
		propertyInstance = 0u;
		if (TryFindAncestorWithPrefix(devInst, "BTHENUM", out var ancestorId, out var ancestorInst))
		{
			isBluetooth = true;
			// The table is filled only while it is empty. One scan therefore queries the native
			// class set once, unless that set yields no entries.
			if (properties.Count == 0)
			{
				CollectDeviceProperties(properties);
			}
			if (TryParseBluetoothAddress(ancestorId, out var address) && TryFindSiblingWithSuffix(ancestorInst, address, out var siblingInst))
			{
				propertyInstance = siblingInst;
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Climbs the parents of devInst, excluding devInst itself, with a case-insensitive prefix
	/// test. Returns false at the top of the tree or at an ancestor whose ID cannot be read.
	/// </summary>
	private static bool TryFindAncestorWithPrefix(uint devInst, string prefix, out string ancestorId, out uint ancestorInst)
	{
		ancestorId = string.Empty;
		ancestorInst = 0u;
		uint current = devInst;
		uint parent;
		while (NativeMethods2.GetParent(out parent, current, 0u) == 0)
		{
			string parentId = GetDeviceIdString(parent);
			if (parentId == string.Empty)
			{
				break;
			}
			if (parentId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
			{
				ancestorId = parentId;
				ancestorInst = parent;
				return true;
			}
			current = parent;
		}
		return false;
	}

	/// <summary>
	/// Takes the text after the last backslash, cuts it before its last underscore and keeps what
	/// follows the last ampersand. Example: A\x&amp;yz_w gives x&amp;yz_w, then x&amp;yz, then yz.
	/// Each separator must exist and must not be first or last, and a one-character result is
	/// rejected, so A\x&amp;y_w fails.
	/// </summary>
	private static bool TryParseBluetoothAddress(string deviceId, out string address)
	{
		address = null;
		if (string.IsNullOrEmpty(deviceId))
		{
			return false;
		}
		int index = deviceId.LastIndexOf('\\');
		if (index <= 0 || index >= deviceId.Length - 1)
		{
			return false;
		}
		string text = deviceId.Substring(index + 1);
		index = text.LastIndexOf('_');
		if (index <= 0 || index >= text.Length - 1)
		{
			return false;
		}
		text = text.Substring(0, index);
		index = text.LastIndexOf('&');
		if (index <= 0 || index >= text.Length - 1)
		{
			return false;
		}
		text = text.Substring(index + 1);
		if (text.Length <= 1)
		{
			return false;
		}
		address = text;
		return true;
	}

	/// <summary>
	/// Scans the children of devInst's parent for an ID that ends with suffix, case-insensitively.
	/// devInst is skipped only when it is the first child. An unreadable sibling ID ends the search
	/// with false.
	/// </summary>
	private static bool TryFindSiblingWithSuffix(uint devInst, string suffix, out uint siblingInst)
	{
		siblingInst = 0u;
		if (string.IsNullOrEmpty(suffix))
		{
			return false;
		}
		if (NativeMethods2.GetParent(out var parent, devInst, 0u) != 0)
		{
			return false;
		}
		if (NativeMethods2.GetChild(out var firstChild, parent, 0u) != 0)
		{
			return false;
		}
		uint current = firstChild;
		if (current == devInst && NativeMethods2.GetSibling(out current, current, 0u) != 0)
		{
			return false;
		}
		do
		{
			string currentId = GetDeviceIdString(current);
			if (currentId == string.Empty)
			{
				return false;
			}
			if (currentId.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
			{
				siblingInst = current;
				return true;
			}
		}
		while (NativeMethods2.GetSibling(out current, current, 0u) == 0);
		return false;
	}

	/// <summary>
	/// Opens the HID path, reads a string from the handle and parses it into a device key, then
	/// walks the Bluetooth search results for an entry with that address and returns its connected
	/// flag. An unopenable path returns false, an empty or unparsable string returns true so the
	/// device is kept, and no matching entry returns false.
	/// </summary>
	private static bool IsBluetoothDeviceConnected(string devicePath, bool sendReportIfDisconnected = true)
	{
		bool opened = false;
		IntPtr handle = IntPtr.Zero;
		string deviceString = string.Empty;
		try
		{
			handle = HidDevice.OpenFileHandle(devicePath, FileOpenMode.NonOverlapped, 0xC0000000u, FileShareMode.ShareRead | FileShareMode.ShareWrite);
			if (handle != IntPtr.Zero)
			{
				deviceString = HidDevice.ReadStringFromHandle(handle);
				opened = true;
			}
		}
		catch
		{
			if (handle != IntPtr.Zero)
			{
				HidDevice.CloseFileHandle(handle);
			}
			return false;
		}
		if (!opened)
		{
			return false;
		}
		if (string.IsNullOrEmpty(deviceString))
		{
			if (handle != IntPtr.Zero)
			{
				HidDevice.CloseFileHandle(handle);
			}
			return true;
		}
		// opened is reused here as the parse success flag.
		NativeDeviceApi.ParsedDeviceKey deviceKey = NativeDeviceApi.ParsedDeviceKey.Parse(deviceString, out opened);
		if (!opened)
		{
			if (handle != IntPtr.Zero)
			{
				HidDevice.CloseFileHandle(handle);
			}
			return true;
		}
		bool connected = false;
		try
		{
			// Each search step rewrites the shared bufferSpec with the current entry's address and
			// connected state.
			IntPtr search = NativeDeviceApi.BluetoothFindFirstDevice(ref notifyFilter, ref bufferSpec);
			while (search != IntPtr.Zero)
			{
				if (bufferSpec.Address.Equals(ref deviceKey))
				{
					connected = bufferSpec.Connected;
					NativeDeviceApi.BluetoothFindDeviceClose(search);
					// For a matched but disconnected device, one input report is requested when
					// the device reports a positive input length. If that fails, the first byte is
					// set to 1 and the request is retried. Failures are ignored, and the result
					// stays false.
					if (sendReportIfDisconnected && !connected)
					{
						DeviceCapabilities capabilities = HidDevice.ReadCapabilities(handle);
						if (capabilities.InputReportByteLength > 0)
						{
							int reportLength = capabilities.InputReportByteLength;
							IntPtr report = Marshal.AllocHGlobal(reportLength);
							try
							{
								try
								{
									if (!NativeMethods2.GetInputReport(handle, report, reportLength))
									{
										Marshal.WriteByte(report, (byte)1);
										NativeMethods2.GetInputReport(handle, report, reportLength);
									}
								}
								catch
								{
								}
							}
							finally
							{
								Marshal.FreeHGlobal(report);
							}
						}
					}
					break;
				}
				if (!NativeDeviceApi.BluetoothFindNextDevice(search, ref bufferSpec))
				{
					NativeDeviceApi.BluetoothFindDeviceClose(search);
					break;
				}
			}
		}
		catch
		{
		}
		finally
		{
			// The handle is closed on every path that gets past the early returns above.
			if (handle != IntPtr.Zero)
			{
				HidDevice.CloseFileHandle(handle);
			}
		}
		return connected;
	}

	/// <summary>
	/// Fresh record for enumeration calls, with the size field taken from StructSize and the other
	/// fields cleared. Callers reuse one record per loop, and each enumeration call refills it.
	/// </summary>
	private static NativeMethods2.DevInfoData CreateDevInfoData()
	{
		NativeMethods2.DevInfoData result = default(NativeMethods2.DevInfoData);
		result.Size = result.StructSize;
		result.DevInst = 0;
		result.ClassGuid = Guid.Empty;
		result.Reserved = IntPtr.Zero;
		return result;
	}

	/// <summary>
	/// Two-step query: the first call, with no buffer, only reports requiredSize, and the second
	/// fills detail. The detail size field is 4 plus the character size in 32-bit processes and 8
	/// in 64-bit ones. Returns null when the second call fails.
	/// </summary>
	private static string GetInterfaceDevicePath(IntPtr deviceInfoSet, NativeMethods2.DeviceInterfaceData interfaceData)
	{
		int requiredSize = 0;
		NativeMethods2.DevicePropertyData detail = new NativeMethods2.DevicePropertyData
		{
			Size = ((IntPtr.Size == 4) ? (4 + Marshal.SystemDefaultCharSize) : 8)
		};
		NativeMethods2.GetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, IntPtr.Zero, 0, ref requiredSize, IntPtr.Zero);
		if (!NativeMethods2.GetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, ref detail, requiredSize, ref requiredSize, IntPtr.Zero))
		{
			return null;
		}
		return detail.DevicePath;
	}

	/// <summary>
	/// On failure this returns the literal FAILED rather than null, and that value flows into the
	/// record like any other.
	/// </summary>
	private static string GetDeviceInstanceId(IntPtr deviceInfoSet, ref NativeMethods2.DevInfoData devInfo)
	{
		IntPtr buffer = Marshal.AllocHGlobal(NativeMethods2.InstanceIdBufferSize);
		string result = ((!NativeMethods2.GetDeviceInstanceId(deviceInfoSet, ref devInfo, buffer, (uint)NativeMethods2.MaxDeviceIdLength, out var requiredSize)) ? "FAILED" : StringMarshal.PtrToStringUni(buffer, (int)requiredSize));
		Marshal.FreeHGlobal(buffer);
		return result;
	}

	private static string GetDeviceDescription(IntPtr deviceInfoSet, ref NativeMethods2.DevInfoData devInfo)
	{
		return GetRegistryProperty(deviceInfoSet, ref devInfo, 0);
	}

	private static string GetFriendlyName(IntPtr deviceInfoSet, ref NativeMethods2.DevInfoData devInfo)
	{
		return GetRegistryProperty(deviceInfoSet, ref devInfo, 12);
	}

	private static string GetLocationInformation(IntPtr deviceInfoSet, ref NativeMethods2.DevInfoData devInfo)
	{
		return GetRegistryProperty(deviceInfoSet, ref devInfo, 13);
	}

	private static string GetManufacturer(IntPtr deviceInfoSet, ref NativeMethods2.DevInfoData devInfo)
	{
		return GetRegistryProperty(deviceInfoSet, ref devInfo, 11);
	}

	/// <summary>
	/// Asks for the needed byte count first. Zero means there is no value and gives null, while a
	/// failure of the second call gives string.Empty. The buffer is sized exactly to requiredSize
	/// and freed after decoding.
	/// </summary>
	private static string GetRegistryProperty(IntPtr deviceInfoSet, ref NativeMethods2.DevInfoData devInfo, int property)
	{
		int requiredSize = 0;
		int propertyType = 0;
		NativeMethods2.GetDeviceRegistryProperty(deviceInfoSet, ref devInfo, property, ref propertyType, IntPtr.Zero, 0, ref requiredSize);
		if (requiredSize == 0)
		{
			return null;
		}
		int bufferSize = requiredSize;
		IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
		string result = ((!NativeMethods2.GetDeviceRegistryProperty(deviceInfoSet, ref devInfo, property, ref propertyType, buffer, bufferSize, ref requiredSize)) ? string.Empty : StringMarshal.ReadUnicodeString(buffer, bufferSize));
		Marshal.FreeHGlobal(buffer);
		return result;
	}

	/// <summary>
	/// Returns null when the OS major version is 5 or lower, when no size is reported, or when the
	/// read fails. Any of these lets the caller fall back to the registry description.
	/// </summary>
	private static string GetBusReportedDescription(IntPtr deviceInfoSet, ref NativeMethods2.DevInfoData devInfo)
	{
		if (Environment.OSVersion.Version.Major <= 5)
		{
			return null;
		}
		ulong propertyType = 0uL;
		int requiredSize = 0;
		NativeMethods2.GetDeviceProperty(deviceInfoSet, ref devInfo, ref NativeMethods2.BusReportedDeviceDescKey, ref propertyType, IntPtr.Zero, 0, ref requiredSize, 0u);
		if (requiredSize == 0)
		{
			return null;
		}
		int bufferSize = requiredSize;
		IntPtr buffer = Marshal.AllocHGlobal(bufferSize);
		string result = ((!NativeMethods2.GetDeviceProperty(deviceInfoSet, ref devInfo, ref NativeMethods2.BusReportedDeviceDescKey, ref propertyType, buffer, bufferSize, ref requiredSize, 0u)) ? null : StringMarshal.ReadUnicodeString(buffer, bufferSize));
		Marshal.FreeHGlobal(buffer);
		return result;
	}

	/// <summary>
	/// One scan result. HubNumber and PortNumber start at -1, and ParseLocation fills them from
	/// LocationInfo. DevicePath is derived from instanceId through the normalizer.
	/// </summary>
	public struct DeviceInfo2
	{
		public string InstanceId;

		public string DevicePath;

		public string Description;

		public string HardwareId;

		public string ClassName;

		public string LocationInfo;

		public int HubNumber;

		public int PortNumber;

		public bool IsHub;

		public string Driver;

		public DeviceInfo2(string instanceId, string description, string hardwareId, string className, string locationInfo, bool isHub, string driver)
		{
			InstanceId = instanceId;
			DevicePath = PathNormalizer.FNkViThwRDGPceixwaSfzvOWlllF(instanceId);
			Description = description;
			HardwareId = hardwareId;
			ClassName = className;
			LocationInfo = locationInfo;
			PortNumber = -1;
			HubNumber = -1;
			IsHub = isHub;
			Driver = driver;
			ParseLocation();
		}

		/// <summary>
		/// Both markers are needed, and the four characters after each are parsed. Example:
		/// Port_#0003.Hub_#0002 gives port 3 and hub 2. A failed TryParse sets the field to 0, not
		/// -1. Fewer than four characters after a marker makes Substring throw.
		/// </summary>
		private void ParseLocation()
		{
			if (string.IsNullOrEmpty(LocationInfo))
			{
				return;
			}
			int portIndex = LocationInfo.IndexOf("port_#", StringComparison.OrdinalIgnoreCase);
			int hubIndex = LocationInfo.IndexOf("hub_#", StringComparison.OrdinalIgnoreCase);
			if (portIndex >= 0 && hubIndex >= 0)
			{
				int.TryParse(LocationInfo.Substring(portIndex + 6, 4), out PortNumber);
				int.TryParse(LocationInfo.Substring(hubIndex + 5, 4), out HubNumber);
			}
		}
	}

	/// <summary>
	/// Flat tree node. ParentIndex is -1 for a hub root and otherwise the index of that root in the
	/// same list, and DeviceName is set only on roots.
	/// </summary>
	private struct DeviceNode
	{
		public int ParentIndex;

		public uint InstanceNumber;

		public string DeviceName;

		public DeviceNode(int parentIndex, uint instanceNumber, string deviceName)
		{
			ParentIndex = parentIndex;
			InstanceNumber = instanceNumber;
			DeviceName = deviceName;
		}
	}

	/// <summary>
	/// A device instance paired with its friendly name. A null name is stored as empty, so lookups
	/// can return it directly as the driver.
	/// </summary>
	private struct DeviceProperty
	{
		public readonly uint PropertyKey;

		public readonly string PropertyValue;

		public DeviceProperty(uint propertyKey, string propertyValue)
		{
			PropertyKey = propertyKey;
			PropertyValue = ((propertyValue != null) ? propertyValue : string.Empty);
		}
	}
}
