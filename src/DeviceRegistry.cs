/*
 * Declares a disposable scope with a replaceable inner disposable, a device lookup and enumeration
 * contract, single-bit options and connection states.
 */
using System;
using System.Collections.Generic;

internal interface IScope : IDisposable {
	IDisposable Inner {
		get;
		set;
	}
}

internal interface IDeviceRegistry {
	bool IsConnected(string id);
	Device GetDevice(string id);
	IEnumerable<Device> Enumerate();
	IEnumerable<Device> Enumerate(string filter);
	/// <summary>
	/// The separate first int requires at least one value; a single-int call such as Enumerate(5)
	/// binds to Enumerate(int kind), not here.
	/// </summary>
	IEnumerable<Device> Enumerate(int first, params int[] rest);
	IEnumerable<Device> Enumerate(int kind);
}

[Flags]
internal enum Options : int {
	Bit0 = 1,
	Bit1 = 2,
	Bit2 = 4,
	Bit3 = 8,
	Bit4 = 16,
	Bit5 = 32,
}

/// <summary>
/// Values are not contiguous: 6 through 9 and 14 through 32 are unnamed.
/// </summary>
internal enum ConnectionState2 : int {
	Unknown = 0,
	State1 = 1,
	State2 = 2,
	State3 = 3,
	State4 = 4,
	State5 = 5,
	State10 = 10,
	State11 = 11,
	State12 = 12,
	State13 = 13,
	State33 = 33,
	State34 = 34,
	State35 = 35,
	State36 = 36,
	State37 = 37,
	State38 = 38,
	State39 = 39,
	State40 = 40,
	State41 = 41,
	State42 = 42,
	State43 = 43,
	State44 = 44,
	State45 = 45,
	State46 = 46,
	State47 = 47,
	State48 = 48,
	State49 = 49,
	State50 = 50,
	State51 = 51,
	State52 = 52,
	State53 = 53,
	State54 = 54,
	State55 = 55,
	State56 = 56,
	State57 = 57,
	State58 = 58,
	State59 = 59,
	State60 = 60,
	State61 = 61,
	State62 = 62,
	State63 = 63,
	State64 = 64,
}
