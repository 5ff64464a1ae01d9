/*
 * Binds a device kind to a set of NativeApi calls and passes that kind as a byte on every call.
 * The throwing-style methods route the native status through ResultChecker and CheckError. The Try
 * methods and IsAvailable instead compare the raw status with zero and report the outcome as a
 * bool.
 */
using System;
using Rewired;
using Rewired.Utils.Platforms.Windows;

internal class NativeObjectWrapper
{
	private readonly DeviceHandle kind;

	/// <summary>
	/// Defaults to DeviceHandle.Any when no kind is given.
	/// </summary>
	public NativeObjectWrapper(DeviceHandle w = DeviceHandle.Any)
	{
		kind = w;
	}

	public DeviceHandle Kind => kind;

	public TokenObject CreateByToken(ObjectToken w)
	{
		TokenObject x;
		ResultChecker.ArKMWMtQamBbkMXyMwccvFPhOABD(NativeApi.lPbUtOKtLwaOHNDrmvjvNbjArmdQ((byte)kind, w, out x)).CheckError();
		return x;
	}

	public NamedObject CreateByName(ObjectName w)
	{
		NamedObject x;
		ResultChecker.ArKMWMtQamBbkMXyMwccvFPhOABD(NativeApi.ierijoTlgmudBgzeWwciDaIUMIYS((byte)kind, w, out x)).CheckError();
		return x;
	}

	public bool TryCreateByName(ObjectName w, out NamedObject x)
	{
		return NativeApi.ierijoTlgmudBgzeWwciDaIUMIYS((byte)kind, w, out x) == 0;
	}

	public ComResult OpenByName(ObjectName w, out OpenOptions x)
	{
		ComResult result = ResultChecker.ArKMWMtQamBbkMXyMwccvFPhOABD(NativeApi.AZFWfQZVrrnxyOtRXmtoCiPtyIQR((byte)kind, (int)w, out x));
		result.CheckError();
		return result;
	}

	public DefaultObject CreateDefault()
	{
		DefaultObject w;
		ResultChecker.ArKMWMtQamBbkMXyMwccvFPhOABD(NativeApi.olhJqJYAAHiFhfXJxTPTagNCHbLL((byte)kind, out w)).CheckError();
		return w;
	}

	public bool TryCreateDefault(out DefaultObject w)
	{
		return NativeApi.olhJqJYAAHiFhfXJxTPTagNCHbLL((byte)kind, out w) == 0;
	}

	public static void SetGlobalEnabled(bool w)
	{
		NativeApi.qlBbKgDNHvnJEjloalxvkpSdUEFtd(EnabledState.yaptCPpPfLhdwVrVHBpwReLZqQyq(w));
	}

	public ComResult OpenById(ObjectId w)
	{
		ComResult result = ResultChecker.ArKMWMtQamBbkMXyMwccvFPhOABD(NativeApi.KnykTQuIMKdjQUuLQNZmgvwrpDDx((byte)kind, w));
		result.CheckError();
		return result;
	}

	/// <summary>
	/// Makes the same call as TryCreateDefault, discards the created object and reports only
	/// whether the status was zero.
	/// </summary>
	public bool IsAvailable
	{
		get
		{
			DefaultObject w;
			return NativeApi.olhJqJYAAHiFhfXJxTPTagNCHbLL((byte)kind, out w) == 0;
		}
	}

	/// <summary>
	/// Both ids come from one native query; this getter keeps the first out value and ignores the
	/// call's status.
	/// </summary>
	public Guid ProviderId
	{
		get
		{
			NativeApi.mQnUUHIERsKBjHasSQouvOzYqVOD((byte)kind, out var w, out var _);
			return w;
		}
	}

	/// <summary>
	/// Keeps the second out value of the same query that ProviderId uses.
	/// </summary>
	public Guid SecondaryId
	{
		get
		{
			NativeApi.mQnUUHIERsKBjHasSQouvOzYqVOD((byte)kind, out var _, out var x);
			return x;
		}
	}
}
