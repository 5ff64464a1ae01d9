/*
 * Keeps a list of known joystick records and matches live devices against them, first by id and
 * otherwise by equal axis, button and hat counts plus a GUID comparison chosen by an assignment
 * policy. Joysticks are paired with controller descriptors, and only pairs with both halves set
 * are collected. A notifier polls a native call for an int value and reports a change whenever
 * that value differs from the last one stored.
 */
using System;
using System.Collections.Generic;
using Rewired;
using Rewired.Utils.Interfaces;
using Rewired.Utils;
using UnityEngine;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Rewired.Utils.Classes.Data;
using Rewired.Interfaces;

internal partial class DirectInputPlatformManager {
	private partial class DeviceRegistry {	
		/// <summary>
		/// Linear scan that returns the first entry whose Matches accepts the device under the
		/// given policy, or null when none does, including when the list is empty.
		/// </summary>
		public DeviceEntry FindRecord(JoystickDevice a, AssignPolicy b) {
			int count = entries.Count;
			for (int i = 0; i < count; i++) {
				if (entries[i].Matches(a, b))
					return entries[i];
			}
			return null;
		}
		/// <summary>
		/// Removes every entry that shares id a or instance GUID b, except the one at index o. It
		/// walks backward so that RemoveAt never shifts an index not yet visited. An o outside the
		/// list range means every match is removed.
		/// </summary>
		private void RemoveMatchingRecords(int a, Guid b, int o) {
			for (int i = entries.Count - 1; i >= 0; i--) {
				if (i == o)
					continue;
				if (entries[i].RewiredId == a || entries[i].InstanceGuid == b)
					entries.RemoveAt(i);
			}
		}
		/// <summary>
		/// Builds a multi-line dump: a count header, then each record's own text followed by a
		/// blank line.
		/// </summary>
		public override string ToString() {
			string a = "";
			{
				a = a + "Joystick records: " + entries.Count + "\n";
			}
			for (int b = 0; b < entries.Count; b++) {
				a = a + "Record " + b + ":\n";
				a = a + entries[b].ToString() + "\n\n";
			}
			return a;
		}
		public class DeviceEntry {
			public int RewiredId;
			public Guid InstanceGuid;
			public Guid TypeIdentifierGuid;
			public int LastInputManagerId;
			public int HardwareAxisCount;
			public int HardwareButtonCount;
			public int HardwareHatCount;
			/// <summary>
			/// A matching id returns true before any count is checked. Otherwise the axis, button
			/// and hat counts must all agree, and then the policy picks which GUID comparison
			/// decides. For example, under IgnoreTypeIdentifier, equal counts with a different
			/// instance GUID give false.
			/// </summary>
			public bool Matches(DirectInputPlatformManager.JoystickDevice a, DirectInputPlatformManager.DeviceRegistry.AssignPolicy b) {
				if (a.rewiredId == RewiredId)
					return true;
				if (HardwareAxisCount != a.HardwareAxisCount)
					return false;
				if (HardwareButtonCount != a.ControllerButtonCount || HardwareHatCount != a.HardwareHatCount)
					return false;
				if (b == DirectInputPlatformManager.DeviceRegistry.AssignPolicy.IgnoreTypeIdentifier)
					return InstanceGuid == a.instanceGuid;
				if (b == DirectInputPlatformManager.DeviceRegistry.AssignPolicy.MatchTypeIdentifier)
					return TypeIdentifierGuid == a.persistentGuidHash;
				// Reached only for policy values outside the two named members.
				throw new NotImplementedException();
			}
			public override string ToString() {
				string a = "";
				{
					a = a + "rewiredId = " + RewiredId + "\n";
				}
				{
					a = a + "instanceGuid = " + InstanceGuid + "\n";
				}
				{
					a = a + "typeIdentifierGuid = " + TypeIdentifierGuid + "\n";
				}
				{
					a = a + "lastInputManagerId = " + LastInputManagerId + "\n";
				}
				{
					a = a + "hardwareAxisCount = " + HardwareAxisCount + "\n";
				}
				{
					a = a + "hardwareButtonCount = " + HardwareButtonCount + "\n";
				}
				{
					a = a + "hardwareHatCount = " + HardwareHatCount + "\n";
				}
				return a;
			}
		}

		public enum AssignPolicy {
			IgnoreTypeIdentifier = 0,
			MatchTypeIdentifier = 1,
		}
	}

	private class ConnectedJoystick {
		public DirectInputPlatformManager.JoystickDevice Joystick;
		public ControllerDescriptor DeviceInstance;
		/// <summary>
		/// GetDeviceInstances relies on this to skip pairs that are only half filled.
		/// </summary>
		public bool IsComplete {
			get {
				return Joystick != null && DeviceInstance != null;
			}
		}

		public ConnectedJoystick(DirectInputPlatformManager.JoystickDevice joystick, ControllerDescriptor deviceInstance) {
			Joystick = joystick;
			DeviceInstance = deviceInstance;
		}

		/// <summary>
		/// Returns a new list on each call, empty for null input, with descriptors kept in input
		/// order.
		/// </summary>
		public static List<ControllerDescriptor> GetDeviceInstances(List<DirectInputPlatformManager.ConnectedJoystick> a) {
			if ((object)a == null)
				return new List<ControllerDescriptor>();
			List<ControllerDescriptor> b = new List<ControllerDescriptor>();
			{
				for (int o = 0; o < a.Count; o++) {
					if (a[o].IsComplete)
						b.Add(a[o].DeviceInstance);
				}
			}
			return b;
		}
	}

	private class JoystickWrapper {
		public ControllerJoystick Joystick;
		public JoystickWrapper(ControllerJoystick sdxJoystick) {
			Joystick = (sdxJoystick);
		}
	}

	private class DeviceChangeNotifier {
		RawInputNative.NativeHidDeviceInfo reportStruct;
		RawInputNative.NativeHidReportInfo reportStructInfo;
		NativeBuffer nativeBuffer;
		int lastStateHash;

		/// <summary>
		/// The report struct carries its own size. The buffer is sized from the report info, and
		/// that size is written at offset 0 before any read.
		/// </summary>
		public DeviceChangeNotifier() {
			reportStruct = new RawInputNative.NativeHidDeviceInfo() {
				cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(RawInputNative.NativeHidDeviceInfo)),
				UGkGbPHKumSKrTPKFOwWJMsSxcP = true,
				BdfdYXiFsAnvTYpiRVeTVGJjbybj = true,
				zfjQnuXRmXLiSXblGOJfDCwsfoc = false,
				CibcEhkLIcTHmrPsoUPgsRuFGboq = true,
				gUHaopGrCUDHhcjTIalYeqzuHiD = System.IntPtr.Zero,
			};

			reportStructInfo = RawInputNative.NativeHidReportInfo.OuJPCpwRrdnYpHjJLYhqZeynWWP();
			nativeBuffer = new NativeBuffer((int)reportStructInfo.cbSize);
			nativeBuffer.Write(reportStructInfo.cbSize, 0);
		}

		/// <summary>
		/// lastStateHash starts at 0, so a read returning 0 counts as unchanged until some other
		/// value has been stored. On a change the new value is kept, so an identical next read
		/// returns false.
		/// </summary>
		public bool HasStateChanged() {
			int a = ReadNativeState();
			if (a == lastStateHash)
				return false;
			lastStateHash = a;
			return true;
		}
		/// <summary>
		/// Seeds the baseline that the next HasStateChanged call compares against.
		/// </summary>
		public void SetLastStateHash(int a) {
			lastStateHash = a;
		}

		/// <summary>
		/// Any exception from the native call is swallowed and yields 0, which HasStateChanged
		/// compares like any other value.
		/// </summary>
		private int ReadNativeState() {
			try {
				int a = HidDeviceApi.JzRhxeknINaHpSmZBhbhnIVyNbC(ref reportStruct, nativeBuffer);
				return a;
			} catch {
				return 0;
			}
		}
	}
	/// <summary>
	/// Members carry explicit values 17 through 28, so casts to and from integer codes keep those
	/// exact numbers.
	/// </summary>
	private enum JoystickKind {
		NativeCode17 = 17,
		NativeCode18 = 18,
		NativeCode19 = 19,
		NativeCode20 = 20,
		NativeCode21 = 21,
		NativeCode22 = 22,
		NativeCode23 = 23,
		NativeCode24 = 24,
		NativeCode25 = 25,
		NativeCode26 = 26,
		NativeCode27 = 27,
		NativeCode28 = 28,
	}
}
