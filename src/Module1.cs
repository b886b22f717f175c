/*
 * Provides the module's runtime start-up and shut-down support and a set of certificate and
 * security-policy helpers. The extern declarations bind C runtime, kernel32, crypt32 and advapi32
 * entry points. Initialize counts the domain and records a stage message in a GC handle before
 * running the load steps. If a step fails, it unwinds through Cleanup and rethrows with that
 * message. DomainUnload and Cleanup decrement the shared domainCount, so only the last domain runs
 * default-domain teardown, and a reference-counted lock object guards the at-exit tables. The
 * certificate helpers work on a raw CryptoWrapper block: bytes from offset 4 hold a 512-character
 * message buffer, and the pointer at offset 1036 owns the last permission detail string.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Threading;

internal partial class Module1
{
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe static extern void* _getFiberPtrId();

	/// <summary>
	/// The msvcrt imports use Cdecl to match the C runtime's calling convention, while the
	/// kernel32, crypt32 and advapi32 imports use StdCall.
	/// </summary>
	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public extern static void _amsg_exit(int code);

	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public extern static void __security_init_cookie();

	[DllImport("kernel32", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public extern static void Sleep(uint milliseconds);

	/// <summary>
	/// The exception carries the stage message read from the handle target, with the original cause
	/// as InnerException; innerException may be null when a non-Exception object was thrown.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	public static void ThrowLoadFailure(string message, Exception innerException)
	{
		throw new Exception(message, innerException);
	}

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public extern static void fn(string message);

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public extern static void fo();

	/// <summary>
	/// Throws one exception that holds both, leaving out either one that is null.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	public static void ThrowCleanupFailure(Exception innerException, Exception nestedException)
	{
		// If both arguments are null, the aggregate has no inner exceptions but is still thrown.
		throw new AggregateException(Array.FindAll(new[] { innerException, nestedException }, exception => exception != null));
	}

	/// <summary>
	/// The handler runs when this domain unloads and when the process exits.
	/// </summary>
	[SuppressUnmanagedCodeSecurity]
	public static void RegisterUnloadHandler(EventHandler handler)
	{
		// The same delegate is added to both events, so it can be called twice for one domain;
		// DomainUnload guards against this with uninitializeStarted.
		AppDomain.CurrentDomain.DomainUnload += handler;
		AppDomain.CurrentDomain.ProcessExit += handler;
	}

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public extern static void _cexit();

	/// <summary>
	/// A value stored through _encode_pointer must go back through _decode_pointer before it is
	/// used as an address.
	/// </summary>
	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static void* _encode_pointer(void* pointer);

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static void* _decode_pointer(void* pointer);

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static void* _encoded_null();

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static int __FrameUnwindFilter(_EXCEPTION_POINTERS* exceptionPointers);

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static void* @new(uint size);

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public extern static int __CxxQueryExceptionSize();

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static int __CxxDetectRethrow(void* exception);

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static int __CxxRegisterExceptionObject(void* exception, void* storage);

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static void __CxxUnregisterExceptionObject(void* storage, int rethrow);

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static int __CxxExceptionFilter(void* exception, void* type, int flags, void* copy);

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static void* memset(void* destination, int value, uint count);

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static void delete(void* pointer);

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public extern static int _purecall();

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static uint fread(void* buffer, uint size, uint count, _iobuf* stream);

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static uint wcslen(char* text);

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static int fclose(_iobuf* stream);

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static _iobuf* _wfopen(char* fileName, char* mode);

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static int fseek(_iobuf* stream, int offset, int origin);

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static int ftell(_iobuf* stream);

	/// <summary>
	/// In the _s string functions the size argument is the destination capacity in characters, not
	/// bytes, including the terminator.
	/// </summary>
	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static int wcscat_s(char* destination, uint size, char* source);

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static int wcscpy_s(char* destination, uint size, char* source);

	[DllImport("crypt32", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static int CertFreeCertificateContext(_CERT_CONTEXT* context);

	[DllImport("crypt32", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static int CertCloseStore(void* store, uint flags);

	/// <summary>
	/// Passing the previous context advances the enumeration and releases that context; pass null
	/// to get the first certificate, and a null result ends the walk.
	/// </summary>
	[DllImport("crypt32", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static _CERT_CONTEXT* CertEnumCertificatesInStore(void* store, _CERT_CONTEXT* previousContext);

	/// <summary>
	/// Calling with data null fills *dataSize with the byte count needed, so callers usually call
	/// twice.
	/// </summary>
	[DllImport("crypt32", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static int CertGetCertificateContextProperty(_CERT_CONTEXT* context, uint propertyId, void* data, uint* dataSize);

	/// <summary>
	/// A non-null store handle returned here is released with CertCloseStore.
	/// </summary>
	[DllImport("crypt32", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static void* PFXImportCertStore(_CRYPTOAPI_BLOB* pfx, char* password, uint flags);

	[DllImport("crypt32", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static int PFXIsPFXBlob(_CRYPTOAPI_BLOB* pfx);

	[DllImport("advapi32", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static int CryptAcquireContextW(uint* provider, char* container, char* providerName, uint providerType, uint flags);

	[DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public unsafe extern static int wcsncpy_s(char* destination, uint size, char* source, uint count);

	/// <summary>
	/// Set to 1 through Interlocked.Exchange in DomainUnload so the unload work runs at most once;
	/// ResetUninitializeStarted clears it. FixedAddressValueType keeps each of these fields at one
	/// address, so native code can hold pointers to them.
	/// </summary>
	[FixedAddressValueType]
	internal static int uninitializeStarted;

	/// <summary>
	/// Each Progress.State field tracks one initialization stage, and its matching Reset method
	/// returns it to NotStarted.
	/// </summary>
	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State nativeInitState;

	[FixedAddressValueType]
	internal static bool initFlag;

	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State perProcessInitState;

	/// <summary>
	/// DomainUnload does nothing while this is 0.
	/// </summary>
	[FixedAddressValueType]
	internal static int moduleInitialized;

	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State appDomainInitState;

	[FixedAddressValueType]
	internal static CrtImplementationDetails.Progress.State uninitializerInitState;

	/// <summary>
	/// Capacity of the app-domain exit table in entries; it is set to 32 together with a 128-byte
	/// allocation, which gives 4 bytes an entry.
	/// </summary>
	[FixedAddressValueType]
	internal static uint __exit_list_size_app_domain;

	/// <summary>
	/// Begin and end hold encoded pointers and start out equal, with no entries yet registered.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static void** __onexitbegin_app_domain;

	[FixedAddressValueType]
	internal unsafe static void** __onexitend_app_domain;

	/// <summary>
	/// Raw GCHandle value for the lock object, or null when no lock has been allocated.
	/// </summary>
	[FixedAddressValueType]
	internal unsafe static void* lockHandle;

	[FixedAddressValueType]
	internal static int lockRefCount;

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsInDllMain()
	{
		// uint.MaxValue in __native_dllmain_reason means no loader notification is in progress;
		// any other value is the DllMain reason code.
		return __native_dllmain_reason != uint.MaxValue;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsInProcessAttach()
	{
		// 1 is DLL_PROCESS_ATTACH.
		return __native_dllmain_reason == 1U;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsInProcessDetach()
	{
		// 0 is DLL_PROCESS_DETACH.
		return __native_dllmain_reason == 0U;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsInVcclrit()
	{
		return __native_vcclrit_reason != uint.MaxValue;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsSafeForManagedCode()
	{
		// Only process attach and detach inside DllMain are refused. For example, reason 2 makes
		// IsInDllMain true, but neither attach nor detach matches, so the result is true; reason 1
		// yields false unless IsInVcclrit holds.
		if (!IsInDllMain())
		{
			return true;
		}
		if (IsInVcclrit())
		{
			return true;
		}
		return !IsInProcessAttach() && !IsInProcessDetach();
	}

	internal unsafe static int KeepAliveCallback(void* cookie)
	{
		// The cookie is not read; the call only keeps a constant alive and returns 0.
		GC.KeepAlive(int.MaxValue);
		return 0;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NeedsInitialization()
	{
		// The native branch needs three things: a native part exists, nativeInitialized is false,
		// and startup is still __uninitialized. A native start already under way therefore does
		// not count as needing initialization.
		return (HasPerProcess() && !perProcessInitialized) || (HasNative() && !nativeInitialized && __native_startup_state == __enative_startup_state.__uninitialized);
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool NeedsUninitialization()
	{
		// Only the default domain reports that it needs uninitialization.
		return isDefaultDomain;
	}

	internal static void ResetModuleInitialized()
	{
		moduleInitialized = 0;
	}

	internal static void ResetUninitializeStarted()
	{
		uninitializeStarted = 0;
	}

	internal static void ResetInitFlag()
	{
		initFlag = false;
	}

	internal static void ResetAppDomainInitState()
	{
		appDomainInitState = CrtImplementationDetails.Progress.State.NotStarted;
	}

	internal static void ResetPerProcessInitState()
	{
		perProcessInitState = CrtImplementationDetails.Progress.State.NotStarted;
	}

	internal static void ResetUninitializerInitState()
	{
		uninitializerInitState = CrtImplementationDetails.Progress.State.NotStarted;
	}

	internal static void ResetNativeInitState()
	{
		nativeInitState = CrtImplementationDetails.Progress.State.NotStarted;
	}

	internal unsafe static void InitializeDefaultDomain(CrtImplementationDetails.LanguageSupport* languageSupport)
	{
		// The message is set first, so if InitializeNativeAndPerProcess throws, Initialize's
		// handler reports this stage.
		SetHandleTarget((GCRoot*)languageSupport, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
		InitializeNativeAndPerProcess();
	}

	[DebuggerStepThrough]
	internal unsafe static void InitializeUninitializer(CrtImplementationDetails.LanguageSupport* languageSupport)
	{
		// Sets this stage's message before registering DomainUnload for both unload and process
		// exit, so a registration failure is reported with it.
		SetHandleTarget((GCRoot*)languageSupport, "The C++ module failed to load during registration for the unload events.\n");
		RegisterUnloadHandler(new EventHandler(DomainUnload));
	}

	internal static void UninitializeAppDomain()
	{
		_app_exit_callback();
	}

	/// <summary>
	/// _cexit runs only when nativeNeedsExit is set. The startup state is then reset so a later load
	/// can initialize again.
	/// </summary>
	internal unsafe static int UninitializeDefaultDomain(void* cookie)
	{
		// Exit callbacks run first, while perProcessInitialized and nativeInitialized still hold
		// their set values.
		_exit_callback();
		perProcessInitialized = false;
		if (nativeNeedsExit)
		{
			_cexit();
			__native_startup_state = __enative_startup_state.__uninitialized;
			nativeNeedsExit = false;
		}
		nativeInitialized = false;
		return 0;
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[PrePrepareMethod]
	internal static void DomainUnload(object source, EventArgs arguments)
	{
		// Exchange makes the unload work run at most once, even if the event fires again. Only the
		// caller that brings domainCount to zero runs UninitializeIfDefaultDomain.
		if (moduleInitialized != 0 && Interlocked.Exchange(ref uninitializeStarted, 1) == 0)
		{
			// For example, with two domains loaded, the first unload brings domainCount to 1 and
			// runs only its app-domain callbacks. The second brings it to 0 and also tears down
			// the default domain.
			bool isLast = Interlocked.Decrement(ref domainCount) == 0;
			_app_exit_callback();
			if (isLast)
			{
				UninitializeIfDefaultDomain();
			}
		}
	}

	/// <summary>
	/// Any failure during cleanup is passed to ThrowCleanupFailure together with the exception that
	/// triggered it, so neither exception is lost.
	/// </summary>
	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	internal unsafe static void Cleanup(CrtImplementationDetails.LanguageSupport* languageSupport, Exception innerException)
	{
		try
		{
			// Follows DomainUnload's sequence without the uninitializeStarted guard, undoing the
			// increment made in Initialize.
			bool isLast = Interlocked.Decrement(ref domainCount) == 0;
			UninitializeAppDomain();
			if (isLast)
			{
				UninitializeIfDefaultDomain();
			}
		}
		catch (Exception nestedException)
		{
			ThrowCleanupFailure(innerException, nestedException);
		}
		catch
		{
			// Reached for thrown objects that do not derive from Exception, so there is no nested
			// exception to pass on.
			ThrowCleanupFailure(innerException, null);
		}
	}

	[ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
	[DebuggerStepThrough]
	internal unsafe static void Initialize(CrtImplementationDetails.LanguageSupport* languageSupport)
	{
		// Records whether domainCount was incremented, so Cleanup undoes the count only when there
		// is one to undo.
		bool counted = false;
		RuntimeHelpers.PrepareConstrainedRegions();
		try
		{
			SetHandleTarget((GCRoot*)languageSupport, "The C++ module failed to load.\n");
			// The increment sits in the finally block of a constrained region, so a thread abort
			// cannot fall between the increment and setting counted and leave the two out of step.
			RuntimeHelpers.PrepareConstrainedRegions();
			try
			{
			}
			finally
			{
				Interlocked.Increment(ref domainCount);
				counted = true;
			}
			// Any throw from here on happens with counted set, so the handlers below decrement
			// domainCount again.
			RunLoadSteps(languageSupport);
		}
		catch (Exception exception)
		{
			if (counted)
			{
				Cleanup(languageSupport, exception);
			}
			// The message stored in the handle target selects which load failure ThrowLoadFailure
			// reports. It is always set before any step that can throw.
			ThrowLoadFailure(GetHandleTarget((GCRoot*)languageSupport), exception);
		}
		catch
		{
			if (counted)
			{
				Cleanup(languageSupport, null);
			}
			ThrowLoadFailure(GetHandleTarget((GCRoot*)languageSupport), null);
		}
	}

	internal unsafe static CrtImplementationDetails.LanguageSupport* CreateLanguageSupport(CrtImplementationDetails.LanguageSupport* languageSupport)
	{
		// Allocates the GC handle in place and returns the same pointer; this must happen before
		// Initialize, whose SetHandleTarget calls read that handle.
		CreateHandle((GCRoot*)languageSupport);
		return languageSupport;
	}

	internal unsafe static void DestroyLanguageSupport(CrtImplementationDetails.LanguageSupport* languageSupport)
	{
		FreeHandle((GCRoot*)languageSupport);
	}

	[DebuggerStepThrough]
	internal unsafe static GCRoot* CreateHandle(GCRoot* handle)
	{
		// GCHandle.Alloc(null) makes a normal handle with no target yet. Its value is written as a
		// 32-bit int into the first four bytes of the block, where the other handle methods read
		// it back.
		IntPtr pointer = (IntPtr)GCHandle.Alloc(null);
		*(int*)handle = (int)pointer;
		return handle;
	}

	[DebuggerStepThrough]
	internal unsafe static void FreeHandle(GCRoot* handle)
	{
		// Zeroing the slot after Free marks the block as holding no handle.
		GCHandle gcHandle = (GCHandle)new IntPtr(*(int*)handle);
		gcHandle.Free();
		*(int*)handle = 0;
	}

	[DebuggerStepThrough]
	internal unsafe static GCRoot* SetHandleTarget(GCRoot* handle, string message)
	{
		GCHandle gcHandle = (GCHandle)new IntPtr(*(int*)handle);
		// The target is a message string, which Initialize reads back through GetHandleTarget when
		// a load stage fails.
		gcHandle.Target = message;
		return handle;
	}

	internal unsafe static string GetHandleTarget(GCRoot* handle)
	{
		GCHandle gcHandle = (GCHandle)new IntPtr(*(int*)handle);
		return (string)gcHandle.Target;
	}

	[DebuggerStepThrough]
	internal unsafe static ValueType GetLockHandle()
	{
		// Returns the GCHandle boxed as a ValueType, or null when lockHandle is unset.
		if (lockHandle != null)
		{
			return GCHandle.FromIntPtr(new IntPtr(lockHandle));
		}
		return null;
	}

	[DebuggerStepThrough]
	internal unsafe static void SetLockObject(object value)
	{
		lockHandle = null;
		AllocateLockHandle(value);
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool IsLockCreated()
	{
		return GetLockObject() != null;
	}

	[DebuggerStepThrough]
	internal unsafe static void AddLockReference()
	{
		// The first reference creates a fresh object as the lock and resets the count to 0, so the
		// increment below leaves it at 1.
		if (!IsLockCreated())
		{
			object value = new object();
			lockHandle = null;
			AllocateLockHandle(value);
			lockRefCount = 0;
		}
		lockRefCount = lockRefCount + 1;
	}

	/// <summary>
	/// Dropping the last reference calls FreeLockHandle. Calls must be paired with AddLockReference,
	/// or the count goes negative and FreeLockHandle is never reached.
	/// </summary>
	[DebuggerStepThrough]
	internal static void RemoveLockReference()
	{
		lockRefCount = lockRefCount - 1;
		if (lockRefCount == 0)
		{
			FreeLockHandle();
		}
	}

	[DebuggerStepThrough]
	internal static void EnterLock()
	{
		// Assumes the lock exists; TryEnterLock is the variant that checks first.
		Monitor.Enter(GetLockObject());
	}

	[DebuggerStepThrough]
	internal static void ExitLock()
	{
		Monitor.Exit(GetLockObject());
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryEnterLock()
	{
		bool result = false;
		// Returns false without entering when no lock object exists. A true result should be
		// matched by TryExitLock or ExitLock on the same thread, since Monitor requires the owning
		// thread to exit.
		if (IsLockCreated())
		{
			Monitor.Enter(GetLockObject());
			result = true;
		}
		return result;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool TryExitLock()
	{
		bool result = false;
		if (IsLockCreated())
		{
			Monitor.Exit(GetLockObject());
			result = true;
		}
		return result;
	}

	[DebuggerStepThrough]
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool AddLockReferenceAndCheck()
	{
		// Takes a reference, creating the lock if needed, then reports whether the lock object is
		// now present.
		AddLockReference();
		return IsLockCreated();
	}

	[DebuggerStepThrough]
	internal static void ReleaseLockReference()
	{
		// Uses the same decrement-and-free logic as RemoveLockReference. For example, a count of 2
		// drops to 1 and keeps the handle, while a count of 1 drops to 0 and frees it.
		lockRefCount = lockRefCount - 1;
		if (lockRefCount == 0)
		{
			FreeLockHandle();
		}
	}

	[DebuggerStepThrough]
	internal unsafe static int _initatexit_m()
	{
		int result = 0;
		if (AddLockReferenceAndCheck())
		{
			// Allocates 128 bytes, room for 32 four-byte entries, and stores the address in
			// encoded form. End starts equal to begin, so the list starts with no entries.
			__onexitbegin_m = (void**)_encode_pointer(Marshal.AllocHGlobal(128).ToPointer());
			__onexitend_m = __onexitbegin_m;
			__exit_list_size_m = 32U;
			result = 1;
		}
		return result;
	}

	[DebuggerStepThrough]
	internal unsafe static int _initatexit_app_domain()
	{
		if (AddLockReferenceAndCheck())
		{
			// Same setup as _initatexit_m, but for the app-domain exit table.
			__onexitbegin_app_domain = (void**)_encode_pointer(Marshal.AllocHGlobal(128).ToPointer());
			__onexitend_app_domain = __onexitbegin_app_domain;
			__exit_list_size_app_domain = 32U;
			return 1;
		}
		return 1;
	}

	[DebuggerStepThrough]
	internal static ModuleHandle GetModuleHandle()
	{
		// typeof(...).Module identifies the module holding this code; its handle resolves the
		// method tokens below.
		return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
	}

	[DebuggerStepThrough]
	internal unsafe static delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
	{
		// The parameter carries a metadata token rather than a callable address. It is cast to
		// int, resolved to a method handle, and turned into that method's native entry pointer.
		return (delegate*<void*>)GetModuleHandle().ResolveMethodHandle((int)methodToken).GetFunctionPointer().ToPointer();
	}

	internal unsafe static char* wmemset(char* _S, [MarshalAs(UnmanagedType.U2)] char _C, uint _N)
	{
		char* result;
		// Writes _C into _N consecutive chars from _S and returns _S unchanged; _N of 0 writes
		// nothing, and _N of 3 fills _S[0] through _S[2].
		for (result = _S; 0U < _N; _N -= 1U)
		{
			*result = _C;
			result += 1;
		}
		return _S;
	}

	internal unsafe static ICryptoWrapper* CopyWrapper(ICryptoWrapper* wrapper, ICryptoWrapper* source)
	{
		uint index = 0U;
		// Copies 512 UTF-16 chars (1024 bytes) from byte offset 4 of source to byte offset 4 of
		// wrapper. The first four bytes and everything from offset 1028 on are left as they were.
		while (index < 512U)
		{
			*(ushort*)((byte*)wrapper + 4 + index * 2U) = *(ushort*)((byte*)source + 4 + index * 2U);
			index += 1U;
		}
		return wrapper;
	}

	internal unsafe static void DeleteWrapper(ICryptoWrapper* instance)
	{
		CryptoWrapper* wrapper = (CryptoWrapper*)instance;
		// A null pointer is ignored; otherwise flag 1 makes DestroyWrapper free the memory as
		// well.
		if (wrapper != null)
		{
			DestroyWrapper(wrapper, 1U);
		}
	}

	/// <summary>
	/// ReleaseDetail runs in every case. The memory itself is released only when bit 0 of flags is
	/// set, which lets the same routine serve objects that are not heap-owned.
	/// </summary>
	internal unsafe static void* DestroyWrapper(CryptoWrapper* wrapper, uint flags)
	{
		ReleaseDetail(wrapper);
		if ((flags & 1U) != 0U)
		{
			delete(wrapper);
		}
		return wrapper;
	}

	internal unsafe static void AddCertificateToStore(CryptoWrapper* wrapper, X509Certificate2 x509)
	{
		// Opens the current user's personal (My) store read-write and adds x509 only when Contains
		// reports it absent, so repeated calls do not add duplicates.
		X509Store x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
		x509Store.Open(OpenFlags.ReadWrite);
		if (!x509Store.Certificates.Contains(x509))
		{
			x509Store.Add(x509);
		}
		x509Store.Close();
	}

	internal unsafe static int FilterCodeSigningCertificates(CryptoWrapper* wrapper, X509Certificate2Collection srccoll, X509Certificate2Collection destcoll)
	{
		// Returns 0 on success. It returns 8 when no certificate matches the application-policy
		// OID and 9 when none of those is valid at the current local time. It returns 10 when
		// destcoll is still empty after the time-valid certificates with a private key are
		// appended.
		int result = 0;
		// validOnly is false on both Find calls, so matches are not chain-validated.
		X509Certificate2Collection codeSigning = srccoll.Find(X509FindType.FindByApplicationPolicy, "1.3.6.1.5.5.7.3.3", false);
		if (codeSigning.Count <= 0)
		{
			result = 8;
		}
		else
		{
			DateTime now = DateTime.Now;
			X509Certificate2Collection validNow = codeSigning.Find(X509FindType.FindByTimeValid, now, false);
			if (validNow.Count <= 0)
			{
				result = 9;
			}
			else
			{
				foreach (X509Certificate2 x509Certificate in validNow)
				{
					if (x509Certificate.HasPrivateKey)
					{
						destcoll.Add(x509Certificate);
					}
				}
				if (destcoll.Count <= 0)
				{
					result = 10;
				}
			}
		}
		return result;
	}

	internal unsafe static int FindCertificateByThumbprint(CryptoWrapper* wrapper, char* thumbprint)
	{
		// Returns 0 when a certificate in the current user's My store has the given thumbprint,
		// compared case-insensitively in the current culture. It returns 7 when none matches, 5 on
		// a CryptographicException and 1 on any other exception.
		int result = 7;
		// Clears the 512-char message buffer at offset 4, so a found or not-found result leaves it
		// empty.
		wmemset((char*)((byte*)wrapper + 4), '\0', 512U);
		try
		{
			X509Store x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
			// OpenExistingOnly makes Open throw rather than create the store when it is missing,
			// which lands in a catch below.
			x509Store.Open(OpenFlags.OpenExistingOnly);
			X509Certificate2Collection certificates = x509Store.Certificates;
			foreach (X509Certificate2 x509Certificate in certificates)
			{
				// thumbprint must point to a null-terminated string.
				if (x509Certificate.Thumbprint.Equals(new string(thumbprint), StringComparison.CurrentCultureIgnoreCase))
				{
					result = 0;
					break;
				}
			}
			x509Store.Close();
		}
		catch (CryptographicException ex)
		{
			// CryptographicException is handled before the general case and reports 5. The message
			// is copied into the buffer at offset 4 with its 512-char capacity, and the temporary
			// unmanaged copy is then freed.
			IntPtr message = Marshal.StringToHGlobalUni(ex.Message);
			wcscpy_s((char*)((byte*)wrapper + 4), 512U, (char*)message);
			Marshal.FreeHGlobal(message);
			result = 5;
		}
		catch (Exception ex2)
		{
			// Any other exception reports 1 and copies its message the same way.
			IntPtr message = Marshal.StringToHGlobalUni(ex2.Message);
			wcscpy_s((char*)((byte*)wrapper + 4), 512U, (char*)message);
			Marshal.FreeHGlobal(message);
			result = 1;
		}
		return result;
	}

	internal unsafe static int GetPermissionDetail(CryptoWrapper* wrapper, char* psname, char* capname, char** detail)
	{
		// Any earlier detail string is deleted first, so a pointer returned by a previous call is
		// no longer valid once this runs again.
		if (*(char**)((byte*)wrapper + 1036) != null)
		{
			delete(*(void**)((byte*)wrapper + 1036));
			*(char**)((byte*)wrapper + 1036) = null;
		}
		string text = new string(psname);
		IEnumerator policyLevels = SecurityManager.PolicyHierarchy();
		while (policyLevels.MoveNext())
		{
			PolicyLevel policyLevel = (PolicyLevel)policyLevels.Current;
			// Only the level labelled Machine is searched; the other levels in the hierarchy are
			// skipped.
			if (policyLevel.Label == "Machine")
			{
				IList namedPermissionSets = policyLevel.NamedPermissionSets;
				foreach (NamedPermissionSet namedPermissionSet in namedPermissionSets)
				{
					if (namedPermissionSet.Name == text)
					{
						string permissionName = new string(capname);
						foreach (CodeAccessPermission codeAccessPermission in namedPermissionSet)
						{
							// The comparison uses the short type name; for example, a capname of
							// SecurityPermission matches
							// System.Security.Permissions.SecurityPermission.
							if (codeAccessPermission.GetType().Name == permissionName)
							{
								text = codeAccessPermission.ToString();
								// Line breaks become spaces, so the detail is a single line; text
								// is reused for the result because psname is no longer needed.
								text = text.Replace('\n', ' ');
								text = text.Replace('\r', ' ');
								// length counts the terminator, so a 10-char text gives 11.
								uint length = (uint)(text.Length + 1);
								// copy is a temporary unmanaged UTF-16 string freed after
								// wcscpy_s. The allocation that follows asks for length*2 bytes,
								// for example 22 for 11 chars. For lengths above 2147483647 it
								// requests uint.MaxValue rather than letting the product wrap.
								IntPtr copy = Marshal.StringToHGlobalUni(text);
								*(char**)((byte*)wrapper + 1036) = (char*)@new((length <= 2147483647U) ? (length * 2U) : uint.MaxValue);
								// The size passed to wcscpy_s is in characters, which matches the
								// allocation of two bytes a character.
								wcscpy_s(*(char**)((byte*)wrapper + 1036), length, (char*)copy);
								Marshal.FreeHGlobal(copy);
								*detail = *(char**)((byte*)wrapper + 1036);
								// The buffer stays owned by the wrapper, and the next call deletes
								// it at its start.
								return 0;
							}
						}
					}
				}
			}
		}
		// Also returned when psname names no Machine set or the set holds no permission of the
		// named type.
		return -1;
	}
}
