using System;
using System.Runtime.InteropServices;

internal partial class Module1
{
	/// <summary>
	/// The inspected assembly file's path, a null-terminated UTF-16 string that MyAssemblyResolver reads.
	/// </summary>
	internal unsafe static char* s_pszFileName;

	internal static uint __native_dllmain_reason = uint.MaxValue;

	internal static uint __native_vcclrit_reason = uint.MaxValue;

	internal static __enative_startup_state __native_startup_state;

	internal static bool perProcessInitialized;

	internal static bool isDefaultDomain;

	internal static bool nativeInitialized;

	internal static int domainCount;

	internal static bool nativeNeedsExit;

	internal static uint __exit_list_size_m;

	internal unsafe static void** __onexitbegin_m;

	internal unsafe static void** __onexitend_m;

	/// <summary>
	/// The first use of Module1 loads the module, as a C++/CLI module constructor does.
	/// </summary>
	unsafe static Module1()
	{
		CrtImplementationDetails.LanguageSupport languageSupport;
		CreateLanguageSupport(&languageSupport);
		try
		{
			Initialize(&languageSupport);
		}
		finally
		{
			DestroyLanguageSupport(&languageSupport);
		}
	}

	/// <summary>
	/// The module has a process-wide exit list to set up.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasPerProcess()
	{
		return true;
	}

	/// <summary>
	/// The module uses the C runtime, whose streams _cexit flushes.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool HasNative()
	{
		return true;
	}

	/// <summary>
	/// The load sequence. The default domain runs the native and per-process steps itself, another
	/// domain has InitializeDefaultDomain run them when they are still to do. Every domain then runs
	/// its own step and registers DomainUnload.
	/// </summary>
	internal unsafe static void RunLoadSteps(CrtImplementationDetails.LanguageSupport* languageSupport)
	{
		initFlag = AppDomain.CurrentDomain.IsDefaultAppDomain();
		isDefaultDomain = initFlag;
		if (initFlag)
		{
			SetHandleTarget((GCRoot*)languageSupport, "The C++ module failed to load during native initialization.\n");
			nativeInitState = CrtImplementationDetails.Progress.State.Started;
			__native_startup_state = __enative_startup_state.__initialized;
			nativeInitialized = true;
			nativeNeedsExit = true;
			nativeInitState = CrtImplementationDetails.Progress.State.Finished;
			SetHandleTarget((GCRoot*)languageSupport, "The C++ module failed to load during process initialization.\n");
			perProcessInitState = CrtImplementationDetails.Progress.State.Started;
			_initatexit_m();
			perProcessInitialized = true;
			perProcessInitState = CrtImplementationDetails.Progress.State.Finished;
		}
		else if (NeedsInitialization())
		{
			InitializeDefaultDomain(languageSupport);
		}
		SetHandleTarget((GCRoot*)languageSupport, "The C++ module failed to load during appdomain initialization.\n");
		appDomainInitState = CrtImplementationDetails.Progress.State.Started;
		_initatexit_app_domain();
		appDomainInitState = CrtImplementationDetails.Progress.State.Finished;
		moduleInitialized = 1;
		uninitializerInitState = CrtImplementationDetails.Progress.State.Started;
		InitializeUninitializer(languageSupport);
		uninitializerInitState = CrtImplementationDetails.Progress.State.Finished;
	}

	/// <summary>
	/// The default domain's native and per-process steps, each only when it is still to do.
	/// </summary>
	internal static void InitializeNativeAndPerProcess()
	{
		if (HasNative() && !nativeInitialized)
		{
			__native_startup_state = __enative_startup_state.__initialized;
			nativeInitialized = true;
			nativeNeedsExit = true;
		}
		if (HasPerProcess() && !perProcessInitialized)
		{
			_initatexit_m();
			perProcessInitialized = true;
		}
	}

	internal unsafe static void UninitializeIfDefaultDomain()
	{
		if (NeedsUninitialization())
		{
			UninitializeDefaultDomain(null);
		}
	}

	internal unsafe static void AllocateLockHandle(object value)
	{
		lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
	}

	internal static object GetLockObject()
	{
		ValueType handle = GetLockHandle();
		return handle == null ? null : ((GCHandle)handle).Target;
	}

	internal unsafe static void FreeLockHandle()
	{
		((GCHandle)GetLockHandle()).Free();
		lockHandle = null;
	}

	internal unsafe static void _app_exit_callback()
	{
		RunExitList(ref __exit_list_size_app_domain, ref __onexitbegin_app_domain, ref __onexitend_app_domain);
	}

	internal unsafe static void _exit_callback()
	{
		RunExitList(ref __exit_list_size_m, ref __onexitbegin_m, ref __onexitend_m);
	}

	/// <summary>
	/// Runs the list's entries from last to first, each decoded, then frees the list and drops the
	/// lock reference that _initatexit_m or _initatexit_app_domain took for it.
	/// </summary>
	internal unsafe static void RunExitList(ref uint size, ref void** begin, ref void** end)
	{
		if (size == 0U)
		{
			return;
		}
		void** first = (void**)_decode_pointer(begin);
		void** last = (void**)_decode_pointer(end);
		while (last > first)
		{
			last -= 1;
			((delegate*<void>)_decode_pointer(*last))();
		}
		Marshal.FreeHGlobal((IntPtr)first);
		size = 0U;
		begin = null;
		end = null;
		RemoveLockReference();
	}

	/// <summary>
	/// CryptoWrapper's destructor: releases the detail buffer at offset 1036 if one is held.
	/// </summary>
	internal unsafe static void ReleaseDetail(CryptoWrapper* wrapper)
	{
		if (*(char**)((byte*)wrapper + 1036) != null)
		{
			delete(*(void**)((byte*)wrapper + 1036));
			*(char**)((byte*)wrapper + 1036) = null;
		}
	}
}

namespace CrtImplementationDetails
{
	internal struct Progress
	{
		internal enum State
		{
			NotStarted,
			Started,
			Finished
		}
	}

	/// <summary>
	/// Its first four bytes are the GCRoot handle that holds the module's load-failure message.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 4)]
	internal struct LanguageSupport
	{
	}

	internal class ThisModule
	{
	}
}

/// <summary>
/// Holds a GCHandle as an int, as Module1.CreateHandle writes it.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct GCRoot
{
}

internal enum __enative_startup_state
{
	__uninitialized,
	__initialized
}

/// <summary>
/// The message buffer lies at offsets 4 to 1027 and the detail pointer at 1036, room for 8 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 1044)]
internal struct ICryptoWrapper
{
}

[StructLayout(LayoutKind.Sequential, Size = 1044)]
internal struct CryptoWrapper
{
}

internal struct _EXCEPTION_POINTERS
{
}

internal struct _iobuf
{
}

internal struct _CERT_CONTEXT
{
}

internal struct _CRYPTOAPI_BLOB
{
}
