/*
 * Wraps a native DirectInput 8 object reached through the Rewired_DirectInput library, keeping the
 * native pointer inherited from NativeComObject. The low-level methods at the end of the class
 * pass that pointer and their arguments to one native entry point each, and turn the returned int
 * into a ComResult through ComResult.caYzJHjlXaNFitHlFgnoBKCbJzrx. Device enumeration runs through
 * native callbacks. The list methods pass a tracked DeviceListCollector's callback with its
 * instance id as the callback data. The count methods pass the static EnumCallbackHolder counter
 * with no data. The parameterless constructor creates the native object itself, while FromPointer
 * and the pointer constructor wrap one that already exists.
 */
using Rewired.Libraries.SharpDX;
using Rewired.Libraries.SharpDX.DirectInput;
using Rewired.Utils.Attributes;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;

[Guid("bf798031-483a-4da2-aa99-5d64ed369700")]
internal class DirectInputWrapper : NativeComObject
{
	/// <summary>
	/// Starts the base with a zero pointer and sets NativePointer only after DirectInput8Create has
	/// written the new object into intPtr; the interface requested is the Guid attribute on this
	/// class.
	/// </summary>
	public DirectInputWrapper()
		: base(IntPtr.Zero)
	{
		IntPtr intPtr;
		ComHelper.DirectInput8Create(GuidResolver.GetModuleHandle(null), 2048, NativeTypeInfo.GetGuidFromType(typeof(DirectInputWrapper)), out intPtr, null);
		NativePointer = intPtr;
	}

	/// <summary>
	/// A zero pointer gives null rather than a wrapper around nothing, and any other pointer is
	/// wrapped without checks; the new modifier hides the base FromPointer so callers get this
	/// type.
	/// </summary>
	public new static DirectInputWrapper FromPointer(IntPtr ptr)
	{
		if (!(ptr == IntPtr.Zero))
		{
			return new DirectInputWrapper(ptr);
		}
		return null;
	}

	public IList<IDeviceInstance> GetDevices()
	{
		return GetDevicesFiltered(DeviceSelector.All, DeviceFilter.AllDevices);
	}

	public IList<IDeviceInstance> GetDevicesFiltered(DeviceSelector deviceType, DeviceFilter scope)
	{
		// The tracker wrapper gives the collector an id, and that id is passed as the callback
		// data so the native callback can find this collector; Devices is read inside the using
		// block, before the wrapper is disposed.
		using (Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Wrapper<DeviceListCollector> wrapper = new Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Wrapper<DeviceListCollector>(new DeviceListCollector()))
		{
			DeviceListCollector instance = wrapper.instance;
			EnumDevicesInternal((int)deviceType, EnumFlags.aRNLiRsYolZjntwgPFwwgMAQRjUj(instance.CallbackFunctionPointer), new IntPtr((int)wrapper.instanceId), scope);
			return instance.Devices;
		}
	}

	/// <summary>
	/// Works like GetDevicesFiltered except that the filter is a DeviceType; both enums are cast to
	/// the same int device-type argument.
	/// </summary>
	public IList<IDeviceInstance> GetDevicesByType(DeviceType deviceType, DeviceFilter scope)
	{
		using (Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Wrapper<DeviceListCollector> wrapper = new Rewired.Utils.Classes.Utility.ObjectInstanceTracker.Wrapper<DeviceListCollector>(new DeviceListCollector()))
		{
			DeviceListCollector instance = wrapper.instance;
			EnumDevicesInternal((int)deviceType, EnumFlags.aRNLiRsYolZjntwgPFwwgMAQRjUj(instance.CallbackFunctionPointer), new IntPtr((int)wrapper.instanceId), scope);
			return instance.Devices;
		}
	}

	public int CountDevices(DeviceSelector deviceType, DeviceFilter scope)
	{
		// The counter is a single static field shared by every instance, so reset, enumerate and
		// read must run as one sequence; for example, three matching devices call the callback
		// three times, this returns 3, and the counter is left at 0.
		EnumCallbackHolder.ResetDeviceCount();
		// The data pointer is zero because the counting callback ignores it.
		EnumDevicesInternal((int)deviceType, EnumFlags.aRNLiRsYolZjntwgPFwwgMAQRjUj(EnumCallbackHolder.CallbackFunctionPointer), IntPtr.Zero, scope);
		return EnumCallbackHolder.GetAndResetDeviceCount();
	}

	public int CountDevicesByType(DeviceType deviceType, DeviceFilter scope)
	{
		EnumCallbackHolder.ResetDeviceCount();
		EnumDevicesInternal((int)deviceType, EnumFlags.aRNLiRsYolZjntwgPFwwgMAQRjUj(EnumCallbackHolder.CallbackFunctionPointer), IntPtr.Zero, scope);
		return EnumCallbackHolder.GetAndResetDeviceCount();
	}

	public bool IsDeviceAvailable(Guid guid)
	{
		// QueryDeviceStatus does not call CheckError, so a failing status yields false here; only
		// code 0 counts as available.
		return QueryDeviceStatus(guid).Code == 0;
	}

	public void ShowDefaultControlPanel()
	{
		// A zero handle passes no owner window, and the flags are always 0 on this path.
		ShowControlPanel(IntPtr.Zero);
	}

	public void ShowControlPanel(IntPtr hwnd)
	{
		OpenControlPanel(hwnd, 0);
	}

	public DirectInputWrapper(IntPtr ptr)
		: base(ptr)
	{
	}

	private static class EnumCallbackHolder
	{
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		private unsafe delegate int EnumDevicesCallback(void* deviceInstance, IntPtr data);
		// Returns DIENUM_CONTINUE. Do not return DIENUM_STOP.

		private static EnumDevicesCallback callbackDelegate;

		private static IntPtr callbackPointer;

		private static int count;

		public static IntPtr CallbackFunctionPointer => callbackPointer;

		public static int DeviceCount => count;

		/// <summary>
		/// The delegate is kept in a static field so it stays reachable for as long as native code
		/// may call through callbackPointer; the pointer is derived once, when the class is first
		/// used.
		/// </summary>
		static unsafe EnumCallbackHolder()
		{
			callbackDelegate = OnDeviceEnumerated;
			callbackPointer = Marshal.GetFunctionPointerForDelegate((Delegate)callbackDelegate);
		}

		[MonoPInvokeCallback(typeof(EnumDevicesCallback))]
		private static unsafe int OnDeviceEnumerated(void* deviceInstance, IntPtr data)
		{
			// Both arguments are ignored, and each reported device only increments the shared
			// counter.
			count++;
			return 1;
		}

		/// <summary>
		/// Reading and clearing in one call leaves the counter at zero for the next count.
		/// </summary>
		public static int GetAndResetDeviceCount()
		{
			int result = count;
			ResetDeviceCount();
			return result;
		}

		public static void ResetDeviceCount()
		{
			count = 0;
		}
	}

	[DllImport("Rewired_DirectInput", CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	private static extern unsafe int DirectInput8_Create(void* instance, int version, void* riidltf, void* ptr, void* punkOuter);

	[DllImport("Rewired_DirectInput", CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	private static extern unsafe void DirectInput8_Release(void* pDeviceInstance);

	[DllImport("Rewired_DirectInput", CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	private static extern unsafe int DirectInput8_CreateDevice(void* pDeviceInstance, void* rguid, void* ppdev, void* punkOuter);

	[DllImport("Rewired_DirectInput", CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	private static extern unsafe int DirectInput8_EnumDevices(void* pDeviceInstance, int dwDevType, void* dwpEnumCallback, void* pvRef, int dwFlags);

	[DllImport("Rewired_DirectInput", CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	private static extern unsafe int DirectInput8_GetDeviceStatus(void* pDeviceInstance, void* rguidInstance);

	[DllImport("Rewired_DirectInput", CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	private static extern unsafe int DirectInput8_RunControlPanel(void* pDeviceInstance, void* hwndOwner, int dwFlags);

	[DllImport("Rewired_DirectInput", CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	private static extern unsafe int DirectInput8_Initialize(void* pDeviceInstance, void* hinst, int dwVersion);

	[DllImport("Rewired_DirectInput", CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	private static extern unsafe int DirectInput8_FindDevice(void* pDeviceInstance, void* rguidClass, string ptszName, void* pguidInstance);

	[DllImport("Rewired_DirectInput", CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	private static extern unsafe int DirectInput8_EnumDevicesBySemantics(void* pDeviceInstance, string ptszUserName, void* lpdiActionFormat, void* lpCallback, void* pvRef, int dwFlags);

	[DllImport("Rewired_DirectInput", CallingConvention = CallingConvention.StdCall)]
	[SuppressUnmanagedCodeSecurity]
	private static extern unsafe int DirectInput8_ConfigureDevices(void* pDeviceInstance, void* lpdiCallback, void* lpdiCDParams, int dwFlags, void* pvRefData);

	internal unsafe void CreateDevice(Guid guid, out IntPtr intPtr, NativeComObject outerUnknown)
	{
		ComResult result;
		// fixed pins intPtr so the native call can write the created device pointer straight into
		// the caller's out variable; a null outerUnknown passes a zero pointer.
		fixed (void* ptr = &intPtr)
		{
			result = ComResult.caYzJHjlXaNFitHlFgnoBKCbJzrx(DirectInput8_CreateDevice(_nativePointer, &guid, ptr, (void*)((outerUnknown == null) ? IntPtr.Zero : outerUnknown.NativePointer)));
		}
		// CheckError runs only after the pin has been released.
		result.CheckError();
	}

	internal unsafe void EnumDevicesInternal(int deviceType, EnumFlags enumCallback, IntPtr data, DeviceFilter scope)
	{
		// scope is passed as the native flags argument, and data is the value handed to the
		// enumeration callback.
		ComResult.caYzJHjlXaNFitHlFgnoBKCbJzrx(DirectInput8_EnumDevices(_nativePointer, deviceType, EnumFlags.ETqItpJAoqcYFohcHbVwPGcGqjcI(enumCallback), (void*)data, (int)scope)).CheckError();
	}

	internal unsafe ComResult QueryDeviceStatus(Guid guid)
	{
		// The result is returned without CheckError so that callers can inspect the code
		// themselves.
		return ComResult.caYzJHjlXaNFitHlFgnoBKCbJzrx(DirectInput8_GetDeviceStatus(_nativePointer, &guid));
	}

	internal unsafe void OpenControlPanel(IntPtr hwndOwner, int dwFlags)
	{
		ComResult.caYzJHjlXaNFitHlFgnoBKCbJzrx(DirectInput8_RunControlPanel(_nativePointer, (void*)hwndOwner, dwFlags)).CheckError();
	}

	internal unsafe void InitializeDevice(IntPtr hinst, int dwVersion)
	{
		ComResult.caYzJHjlXaNFitHlFgnoBKCbJzrx(DirectInput8_Initialize(_nativePointer, (void*)hinst, dwVersion)).CheckError();
	}

	public unsafe Guid FindDeviceGuid(Guid guid, string ptszName)
	{
		// result starts as the default Guid and is filled in by the native call through its
		// address.
		Guid result = default(Guid);
		ComResult.caYzJHjlXaNFitHlFgnoBKCbJzrx(DirectInput8_FindDevice(_nativePointer, &guid, ptszName, &result)).CheckError();
		return result;
	}

	internal unsafe void EnumDevicesBySemanticsInternal(string userName, ref EnumParams actionFormat, EnumFlags enumCallback, IntPtr data, int flags)
	{
		EnumParams.EnumParamsBuffer buffer = default(EnumParams.EnumParamsBuffer);
		// The managed format is copied into a local buffer and the native call works on that
		// buffer. MarshalFrom copies the buffer back before CheckError, so actionFormat reflects
		// the buffer whatever the call returned.
		actionFormat.MarshalTo(ref buffer);
		ComResult result = ComResult.caYzJHjlXaNFitHlFgnoBKCbJzrx(DirectInput8_EnumDevicesBySemantics(_nativePointer, userName, &buffer, EnumFlags.ETqItpJAoqcYFohcHbVwPGcGqjcI(enumCallback), (void*)data, flags));
		actionFormat.MarshalFrom(ref buffer);
		result.CheckError();
	}
}
