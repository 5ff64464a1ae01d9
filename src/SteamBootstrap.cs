/*
 * Wraps the Steam native API in small handle classes that each hold one native pointer.
 * SteamBootstrap.Initialize gets the pipe, client, user, utils and controller objects from
 * NativeMethods.SteamApi, in that order. It stores each one in a static member and stops with
 * false at the first zero result. SteamClientHandle, SteamUserHandle and SteamControllerHandle
 * each forward their calls to the matching NativeMethods.SteamApi function, passing their stored
 * pointer as the first argument. Every forwarding method checks that pointer before the call, so a
 * handle built around zero throws when it is used, not when it is created.
 */
using System;
using UnityEngine;

internal
	partial class
		SteamWrapper
{
	private partial class
		SteamBootstrap
	{
		/// <summary>
		/// Returns true only when all five lookups succeed. Prepare runs first. The order of the
		/// later steps is fixed because each lookup uses values stored by earlier ones: the utils
		/// interface needs the client handle and the pipe, and the controller interface needs the
		/// client, the user and the pipe. On an early false, members assigned before the failure
		/// keep their new values and later members are left as they were.
		/// </summary>
		public static bool Initialize()
		{
			Prepare();

			uint hSteamPipe1 =
				NativeMethods.SteamApi.GetSteamPipe();
			// A pipe of 0 counts as failure; the user value below gets the same zero test.
			if (hSteamPipe1 == 0)
			{
				return false;
			}

			SteamPipe =
				new SteamPipeHandle(hSteamPipe1);

			IntPtr hSteamClient =
				NativeMethods.SteamApi.GetSteamClient();
			if (hSteamClient == IntPtr.Zero)
			{
				return false;
			}

			SteamClient =
				new SteamClientHandle(hSteamClient);

			uint hSteamUser = NativeMethods.SteamApi
				           .GetSteamUser();
			if (hSteamUser == 0U)
			{
				return false;
			}

			// The user value is kept in the IntPtr slot of a SteamUserHandle and read back for the
			// controller lookup through (uint)(int)GetHandle(). A user value of 1 becomes IntPtr 1
			// and then 1 again.
			SteamUser =
				new SteamUserHandle(new IntPtr((int) hSteamUser));

			// Asks the client created above for the utils interface by the version name given
			// here. A null pointer ends initialization.
			IntPtr utilsPointer =
				NativeMethods.SteamApi
					.ClientGetSteamUtilsInterface(
						SteamClient
							.GetHandle(),
						(uint) SteamPipe,
						"SteamUtils009");
			if (utilsPointer == IntPtr.Zero)
			{
				return false;
			}

			SteamUtils =
				new SteamUtilsHandle(
					utilsPointer);


			// The controller lookup takes the user value from the handle stored above, not the
			// hSteamUser local, so that handle must already be assigned.
			IntPtr controllerPointer =
				NativeMethods.SteamApi
					.ClientGetSteamControllerInterface(
						SteamClient
							.GetHandle(),
						(uint) (int) SteamUser
							.GetHandle(),
						(uint) SteamPipe,
						"SteamController006");
			if (controllerPointer == IntPtr.Zero)
			{
				return false;
			}

			SteamController =
				new SteamControllerHandle(
					controllerPointer);
			return true;
		}

		/// <summary>
		/// Forwards to the native shutdown only; the handles stored by Initialize are not cleared
		/// here.
		/// </summary>
		public static void Shutdown()
		{
			NativeMethods.SteamApi
				.Shutdown();
		}

		/// <summary>
		/// Passes the handle and value straight through with no zero check on the handle.
		/// </summary>
		public static void SetOption(
			IntPtr handle,
			int value)
		{
			NativeMethods.SteamApi
				.SetOption(
					handle,
					value);
		}

		/// <summary>
		/// Returns the given buffer to the native library; no check is made on the pointer here.
		/// </summary>
		public static void ReleaseCallbackBuffer(
			IntPtr buffer)
		{
			NativeMethods.SteamApi
				.ReleaseCallbackBuffer(buffer);
		}
	}

	/// <summary>
	/// Client-level operations: creating and checking pipes, connecting or creating users, and
	/// fetching user, utils and controller interfaces, each wrapped in a new handle object.
	/// </summary>
	private class
		SteamClientHandle : SteamClientApi
	{
		/// <summary>
		/// Set once by the constructor. A zero value marks a handle whose forwarding methods all
		/// throw.
		/// </summary>
		private readonly IntPtr
			steamClientPointer =
				IntPtr.Zero;

		public SteamClientHandle(IntPtr SteamClient)
		{
			steamClientPointer =
				SteamClient;
		}

		/// <summary>
		/// Returns the raw pointer without the zero check, so it also works on an unconfigured
		/// handle.
		/// </summary>
		public override IntPtr
			GetHandle()
		{
			return steamClientPointer;
		}

		/// <summary>
		/// Guard called first by every forwarding method in this class. It throws a plain
		/// Exception, not a Steam-specific type, when the pointer is zero.
		/// </summary>
		private void EnsurePointerConfigured()
		{
			if (steamClientPointer ==
			    IntPtr.Zero)
			{
				throw new Exception(
					"Steam Pointer not configured");
			}
		}

		public override uint CreateSteamPipe()
		{
			EnsurePointerConfigured();
			uint steamPipe = NativeMethods.SteamApi
				                     .ClientCreateSteamPipe(
					                     steamClientPointer);
			return steamPipe;
		}

		public override bool IsSteamPipeValid(
			uint steamPipe)
		{
			EnsurePointerConfigured();
			bool isValid = NativeMethods.SteamApi
				                     .ClientIsSteamPipeValid(
					                     steamClientPointer,
					                     steamPipe);
			return isValid;
		}

		public override uint
			ConnectToGlobalUser(
				uint steamPipe)
		{
			EnsurePointerConfigured();
			uint steamUser = NativeMethods.SteamApi
				                                  .ClientConnectToGlobalUser(
					                                  steamClientPointer,
					                                  steamPipe);
			return steamUser;
		}

		/// <summary>
		/// steamPipe is set to 0 before the call, so its incoming value is ignored. The caller gets
		/// back whatever the native call leaves in it.
		/// </summary>
		public override uint
			CreateLocalUser(
				ref uint steamPipe,
				uint accountType)
		{
			EnsurePointerConfigured();
			steamPipe = 0U;
			uint steamUser =
				NativeMethods.SteamApi
					.ClientCreateLocalUser(
						steamClientPointer,
						ref steamPipe,
						accountType);
			return steamUser;
		}

		public override void ReleaseUser(
			uint steamPipe,
			uint steamUser)
		{
			EnsurePointerConfigured();
			NativeMethods.SteamApi
				.ClientReleaseUser(
					steamClientPointer,
					steamPipe,
					steamUser);
		}

		/// <summary>
		/// The returned pointer is wrapped without a zero test. A zero pointer yields a handle
		/// whose methods, apart from GetHandle, throw.
		/// </summary>
		public override SteamUserApi
			GetSteamUserInterface(
				uint steamUser,
				uint steamPipe,
				string version)
		{
			EnsurePointerConfigured();
			IntPtr userPointer =
				NativeMethods.SteamApi
					.ClientGetSteamUserInterface(
						steamClientPointer,
						steamUser,
						steamPipe,
						version);
			return new SteamUserHandle(
				userPointer);
		}

		/// <summary>
		/// Same pattern as above: no zero test on the result, so a failed lookup only shows up when
		/// the new handle is used.
		/// </summary>
		public override SteamUtilsApi
			GetSteamUtilsInterface(
				uint steamPipe,
				string
					version)
		{
			EnsurePointerConfigured();
			IntPtr utilsPointer =
				NativeMethods.SteamApi
					.ClientGetSteamUtilsInterface(
						steamClientPointer,
						steamPipe,
						version);
			return new SteamUtilsHandle(
				utilsPointer);
		}

		/// <summary>
		/// Unlike the lookup in Initialize, which returns false on a null pointer, this path wraps
		/// whatever pointer comes back.
		/// </summary>
		public override SteamControllerApi
			GetSteamControllerInterface(
				uint steamUser,
				uint
					steamPipe,
				string version)
		{
			EnsurePointerConfigured();
			IntPtr controllerPointer =
				NativeMethods.SteamApi
					.ClientGetSteamControllerInterface(
						steamClientPointer,
						steamUser,
						steamPipe,
						version);
			return new SteamControllerHandle(
				controllerPointer);
		}
	}

	/// <summary>
	/// Per-user operations: login state, id, game connections, voice capture and decoding, auth
	/// tickets and sessions, P2P packets, stats and error codes. The same zero-pointer guard
	/// pattern is used as in the client handle.
	/// </summary>
	private class
		SteamUserHandle : SteamUserApi
	{
		/// <summary>
		/// Set once by the constructor; zero makes every method except GetHandle throw.
		/// </summary>
		private readonly IntPtr
			steamUserPointer =
				IntPtr.Zero;

		public SteamUserHandle(
			IntPtr SteamUser)
		{
			steamUserPointer =
				SteamUser;
		}

		public override IntPtr
			GetHandle()
		{
			return steamUserPointer;
		}

		private void EnsurePointerConfigured()
		{
			if (steamUserPointer ==
			    IntPtr.Zero)
			{
				throw new Exception(
					"Steam Pointer not configured");
			}
		}

		public override uint
			GetPipeHandle()
		{
			EnsurePointerConfigured();
			uint pipeHandle = NativeMethods.SteamApi
				                                   .UserGetPipeHandle(
					                                   steamUserPointer);
			return pipeHandle;
		}

		public override bool
			IsLoggedOn()
		{
			EnsurePointerConfigured();
			bool loggedOn = NativeMethods.SteamApi
				                                  .UserIsLoggedOn(
					                                  steamUserPointer);
			return loggedOn;
		}

		public override ulong
			GetSteamId()
		{
			EnsurePointerConfigured();
			ulong steamId = NativeMethods.SteamApi
				                                .UserGetSteamId(
					                                steamUserPointer);
			return steamId;
		}

		/// <summary>
		/// char is C#'s 16-bit unsigned type and carries the server port here. The native return
		/// value is passed back unchanged as the blob size.
		/// </summary>
		public override int InitiateGameConnection(
			IntPtr authBlob,
			int maxAuthBlobSize,
			ulong serverSteamId,
			uint serverAddress,
			char
				serverPort,
			bool secure)
		{
			EnsurePointerConfigured();
			int blobSize =
				NativeMethods.SteamApi
					.UserInitiateGameConnection(
						steamUserPointer,
						authBlob,
						maxAuthBlobSize,
						serverSteamId,
						serverAddress,
						serverPort,
						secure);
			return blobSize;
		}

		/// <summary>
		/// The port again travels as a 16-bit char; address and port go to the native call as
		/// given.
		/// </summary>
		public override void SetVoiceHandler(
			uint address,
			char port)
		{
			EnsurePointerConfigured();
			NativeMethods.SteamApi
				.UserSetVoiceHandler(
					steamUserPointer,
					address,
					port);
		}

		public override void AdvertiseGame(
			ulong serverSteamId,
			int serverAddress,
			string data)
		{
			EnsurePointerConfigured();
			NativeMethods.SteamApi
				.UserAdvertiseGame(
					steamUserPointer,
					serverSteamId,
					serverAddress,
					data);
		}

		public override bool
			ValidateAppTicket(
				string ticket,
				int
					length)
		{
			EnsurePointerConfigured();
			bool isValid =
				NativeMethods.SteamApi
					.UserValidateAppTicket(
						steamUserPointer,
						ticket,
						length);
			return isValid;
		}

		public override void
			StartVoiceRecording()
		{
			EnsurePointerConfigured();
			NativeMethods.SteamApi
				.UserStartVoiceRecording(
					steamUserPointer);
		}

		public override void
			StopVoiceRecording()
		{
			EnsurePointerConfigured();
			NativeMethods.SteamApi
				.UserStopVoiceRecording(
					steamUserPointer);
		}

		public override uint
			GetVoiceData(
				ref uint compressedSize,
				ref uint uncompressedSize,
				uint desiredSampleRate)
		{
			EnsurePointerConfigured();
			// Both sizes are reset to 0 first, so values the caller passed in never reach the
			// native call.
			compressedSize = 0U;
			uncompressedSize = 0U;
			uint result =
				NativeMethods.SteamApi
					.UserGetVoiceData(
						steamUserPointer,
						ref compressedSize,
						ref uncompressedSize,
						desiredSampleRate);
			return result;
		}

		public override uint
			InitiateAuthenticatedConnection(
				bool
					wantCompressed,
				IntPtr compressedBuffer,
				uint compressedBufferSize,
				ref uint compressedBytesWritten,
				bool wantUncompressed,
				IntPtr uncompressedBuffer,
				uint uncompressedBufferSize,
				ref uint uncompressedBytesWritten,
				uint sampleRate)
		{
			EnsurePointerConfigured();
			// Both written-byte counters start at 0 before the native call, whatever the caller
			// passed in.
			compressedBytesWritten = 0U;
			uncompressedBytesWritten = 0U;
			uint result =
				NativeMethods.SteamApi
					.UserInitiateAuthenticatedConnection(
						steamUserPointer,
						wantCompressed,
						compressedBuffer,
						compressedBufferSize,
						ref compressedBytesWritten,
						wantUncompressed,
						uncompressedBuffer,
						uncompressedBufferSize,
						ref uncompressedBytesWritten,
						sampleRate);
			return result;
		}

		public override uint
			SendAuthenticatedData(
				IntPtr source,
				uint
					sourceSize,
				IntPtr
					destination,
				uint destinationSize,
				ref uint
					bytesWritten,
				uint
					sampleRate)
		{
			EnsurePointerConfigured();
			// bytesWritten starts at 0, so the caller reads only what the native call reports.
			bytesWritten = 0U;
			uint result = NativeMethods.SteamApi
				         .UserSendAuthenticatedData(
					         steamUserPointer,
					         source,
					         sourceSize,
					         destination,
					         destinationSize,
					         ref bytesWritten,
					         sampleRate);
			return result;
		}

		public override uint
			GetVoiceBufferSize()
		{
			EnsurePointerConfigured();
			uint bufferSize = NativeMethods.SteamApi
				                                  .UserGetVoiceBufferSize(
					                                  steamUserPointer);
			return bufferSize;
		}

		/// <summary>
		/// bufferSize is an int here, while the voice buffer size method above returns a uint; the
		/// caller converts between them.
		/// </summary>
		public override uint
			DecompressVoice(
				IntPtr buffer,
				int bufferSize,
				ref uint bytesWritten)
		{
			EnsurePointerConfigured();
			// Reset before the call for the same reason as the other ref counters in this class.
			bytesWritten = 0U;
			uint result =
				NativeMethods.SteamApi
					.UserDecompressVoice(
						steamUserPointer,
						buffer,
						bufferSize,
						ref bytesWritten);
			return result;
		}

		public override uint
			GetVoiceSampleRate(
				IntPtr buffer,
				int bufferSize,
				ulong
					steamId)
		{
			EnsurePointerConfigured();
			uint result =
				NativeMethods.SteamApi
					.UserGetVoiceSampleRate(
						steamUserPointer,
						buffer,
						bufferSize,
						steamId);
			return result;
		}

		public override void
			CancelAuthTicket(
				ulong
					ticket)
		{
			EnsurePointerConfigured();
			NativeMethods.SteamApi
				.UserCancelAuthTicket(
					steamUserPointer,
					ticket);
		}

		public override void
			EndAuthSession(
				uint session)
		{
			EnsurePointerConfigured();
			NativeMethods.SteamApi
				.UserEndAuthSession(
					steamUserPointer,
					session);
		}

		/// <summary>
		/// The native result is returned without being checked.
		/// </summary>
		public override uint
			BeginAuthSession(
				ulong
					steamId,
				uint ticket)
		{
			EnsurePointerConfigured();
			uint result =
				NativeMethods.SteamApi
					.UserBeginAuthSession(
						steamUserPointer,
						steamId,
						ticket);
			return result;
		}

		public override bool
			IsVacBanned()
		{
			EnsurePointerConfigured();
			bool isBanned = NativeMethods.SteamApi
				                  .UserIsVacBanned(
					                  steamUserPointer);
			return isBanned;
		}

		/// <summary>
		/// The port is passed as a 16-bit char, as in the connection methods above.
		/// </summary>
		public override void
			SendP2PPacket(ulong
				            steamId,
			            uint value,
			            char
				            port)
		{
			EnsurePointerConfigured();
			NativeMethods.SteamApi
				.UserSendP2PPacket(
					steamUserPointer,
					steamId,
					value,
					port);
		}

		public override ulong
			GetP2PSessionId(
				IntPtr
					buffer,
				int bufferSize)
		{
			EnsurePointerConfigured();
			ulong sessionId =
				NativeMethods.SteamApi
					.UserGetP2PSessionId(
						steamUserPointer,
						buffer,
						bufferSize);
			return sessionId;
		}

		public override bool
			IsPacketAvailable(
				IntPtr
					buffer,
				int bufferSize,
				ref uint packetSize)
		{
			EnsurePointerConfigured();
			// packetSize is zeroed first, so after a false return it holds 0 unless the native
			// call set it.
			packetSize = 0U;
			bool isAvailable =
				NativeMethods.SteamApi
					.UserIsPacketAvailable(
						steamUserPointer,
						buffer,
						bufferSize,
						ref packetSize);
			return isAvailable;
		}

		/// <summary>
		/// value and flag are passed through as given, and the native int result is returned
		/// unchanged.
		/// </summary>
		public override int
			RequestStatsForUser(
				int value,
				bool flag)
		{
			EnsurePointerConfigured();
			int result =
				NativeMethods.SteamApi
					.UserRequestStatsForUser(
						steamUserPointer,
						value,
						flag);
			return result;
		}

		public override int
			GetLastErrorCode()
		{
			EnsurePointerConfigured();
			int errorCode =
				NativeMethods.SteamApi
					.UserGetLastErrorCode(
						steamUserPointer);
			return errorCode;
		}

		/// <summary>
		/// The name is passed as a managed string; the returned id comes straight from the native
		/// call.
		/// </summary>
		public override ulong
			ResolveUserName(
				string
					userName)
		{
			EnsurePointerConfigured();
			ulong steamId =
				NativeMethods.SteamApi
					.UserResolveUserName(
						steamUserPointer,
						userName);
			return steamId;
		}
	}

	private partial class
		SteamControllerHandle : SteamControllerApi
	{
		/// <summary>
		/// Set once by the constructor. All controller queries below depend on it being non-zero.
		/// </summary>
		private readonly IntPtr
			steamControllerPointer =
				IntPtr.Zero;

		public SteamControllerHandle(
			IntPtr SteamController)
		{
			steamControllerPointer =
				SteamController;
		}

		public override IntPtr
			GetHandle()
		{
			return steamControllerPointer;
		}

		private void EnsurePointerConfigured()
		{
			if (steamControllerPointer ==
			    IntPtr.Zero)
			{
				throw new Exception(
					"Steam Pointer not configured");
			}
		}

		/// <summary>
		/// Like every controller call here, this checks the pointer first and returns the native
		/// result as is.
		/// </summary>
		public override bool InitControllers()
		{
			EnsurePointerConfigured();
			bool initialized = NativeMethods.SteamApi
				                                    .ControllerInit(
					                                    steamControllerPointer);
			return initialized;
		}

		public override bool
			IsInitialized()
		{
			EnsurePointerConfigured();
			bool initialized = NativeMethods.SteamApi
				                                  .ControllerIsInitialized(
					                                  steamControllerPointer);
			return initialized;
		}

		/// <summary>
		/// Forwards a single native frame update and returns nothing.
		/// </summary>
		public override void
			RunFrame()
		{
			EnsurePointerConfigured();
			NativeMethods.SteamApi
				.ControllerRunFrame(
					steamControllerPointer);
		}

		/// <summary>
		/// Two overloads reach the same native query: this one fills a managed array, and the next
		/// takes a raw pointer to a buffer the caller provides. Both return the native count
		/// unchanged.
		/// </summary>
		public override int
			GetConnectedControllers(
				ulong[]
					controllerHandles)
		{
			EnsurePointerConfigured();
			return NativeMethods.SteamApi
				.ControllerGetConnectedControllers(
					steamControllerPointer,
					controllerHandles);
		}

		public override int
			GetConnectedControllers(
				IntPtr
					controllerHandles)
		{
			EnsurePointerConfigured();
			return NativeMethods.SteamApi
				.ControllerGetConnectedControllers(
					steamControllerPointer,
					controllerHandles);
		}

		public override bool
			IsInputDeviceConnected(
				ulong
					controllerHandle)
		{
			EnsurePointerConfigured();
			bool isConnected =
				NativeMethods.SteamApi
					.ControllerIsInputDeviceConnected(
						steamControllerPointer,
						controllerHandle);
			return isConnected;
		}

		/// <summary>
		/// Action set and action names are looked up by string; the returned ulong handles feed the
		/// activation and data calls below.
		/// </summary>
		public override ulong
			GetActionSetHandle(
				string
					actionSetName)
		{
			EnsurePointerConfigured();
			ulong actionSetHandle =
				NativeMethods.SteamApi
					.ControllerGetActionSetHandle(
						steamControllerPointer,
						actionSetName);
			return actionSetHandle;
		}

		public override void
			ActivateActionSet(ulong
				                             controllerHandle,
			                             ulong
				                             actionSetHandle)
		{
			EnsurePointerConfigured();
			NativeMethods.SteamApi
				.ControllerActivateActionSet(
					steamControllerPointer,
					controllerHandle,
					actionSetHandle);
		}

		public override ulong
			GetCurrentActionSet(
				ulong
					controllerHandle)
		{
			EnsurePointerConfigured();
			ulong actionSetHandle =
				NativeMethods.SteamApi
					.ControllerGetCurrentActionSet(
						steamControllerPointer,
						controllerHandle);
			return actionSetHandle;
		}

		public override ulong
			GetDigitalActionHandle(
				string
					actionName)
		{
			EnsurePointerConfigured();
			ulong actionHandle =
				NativeMethods.SteamApi
					.ControllerGetDigitalActionHandle(
						steamControllerPointer,
						actionName);
			return actionHandle;
		}

		/// <summary>
		/// The struct comes back from the native call by value and is returned as is.
		/// </summary>
		public override
			ControllerActionSetResult
			GetDigitalActionData(
				ulong
					controllerHandle,
				ulong actionHandle)
		{
			EnsurePointerConfigured();
			ControllerActionSetResult result =
				NativeMethods.SteamApi
					.ControllerGetDigitalActionData(
						steamControllerPointer,
						controllerHandle,
						actionHandle);
			return result;
		}

		/// <summary>
		/// Despite its name, this calls the native action-origins query that GetActionOrigins also
		/// uses, but with a single uint slot instead of an array. origins is reset to 0 first, and
		/// the return value is the native origin count.
		/// </summary>
		public override int GetAnalogActionData(
			ulong controllerHandle,
			ulong
				actionSetHandle,
			ulong
				actionHandle,
			ref uint
				origins)
		{
			EnsurePointerConfigured();
			origins = 0U;
			int originCount =
				NativeMethods.SteamApi
					.ControllerGetActionOrigins(
						steamControllerPointer,
						controllerHandle,
						actionSetHandle,
						actionHandle,
						ref origins);
			return originCount;
		}

		/// <summary>
		/// The array overload: the caller sizes the array, and the return value is the origin count
		/// from the native call.
		/// </summary>
		public override int GetActionOrigins(
			ulong controllerHandle,
			ulong
				actionSetHandle,
			ulong
				actionHandle,
			ControllerActionOrigin[]
				origins)
		{
			EnsurePointerConfigured();
			int originCount =
				NativeMethods.SteamApi
					.ControllerGetActionOrigins(
						steamControllerPointer,
						controllerHandle,
						actionSetHandle,
						actionHandle,
						origins);
			return originCount;
		}
	}
}
