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

	internal static bool az;

	internal static bool ba;

	internal static bool bb;

	internal static int bc;

	internal static bool bk;

	internal static uint bo;

	internal unsafe static void** bp;

	internal unsafe static void** bq;

	/// <summary>
	/// The first use of Module1 loads the module, as a C++/CLI module constructor does.
	/// </summary>
	unsafe static Module1()
	{
		b.LanguageSupport languageSupport;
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
	internal static bool cy()
	{
		return true;
	}

	/// <summary>
	/// The module uses the C runtime, whose streams _cexit flushes.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool cz()
	{
		return true;
	}

	/// <summary>
	/// The load sequence. The default domain runs the native and per-process steps itself, another
	/// domain has InitializeDefaultDomain run them when they are still to do. Every domain then runs
	/// its own step and registers DomainUnload.
	/// </summary>
	internal unsafe static void dr(b.LanguageSupport* languageSupport)
	{
		initFlag = AppDomain.CurrentDomain.IsDefaultAppDomain();
		ba = initFlag;
		if (initFlag)
		{
			SetHandleTarget((e*)languageSupport, "The C++ module failed to load during native initialization.\n");
			firstInitState = b.Progress.State.Started;
			__native_startup_state = __enative_startup_state.__initialized;
			bb = true;
			bk = true;
			firstInitState = b.Progress.State.Finished;
			SetHandleTarget((e*)languageSupport, "The C++ module failed to load during process initialization.\n");
			secondInitState = b.Progress.State.Started;
			_initatexit_m();
			az = true;
			secondInitState = b.Progress.State.Finished;
		}
		else if (NeedsInitialization())
		{
			InitializeDefaultDomain(languageSupport);
		}
		SetHandleTarget((e*)languageSupport, "The C++ module failed to load during appdomain initialization.\n");
		thirdInitState = b.Progress.State.Started;
		_initatexit_app_domain();
		thirdInitState = b.Progress.State.Finished;
		moduleInitialized = 1;
		fourthInitState = b.Progress.State.Started;
		InitializeUninitializer(languageSupport);
		fourthInitState = b.Progress.State.Finished;
	}

	/// <summary>
	/// The default domain's native and per-process steps, each only when it is still to do.
	/// </summary>
	internal static void dc()
	{
		if (cz() && !bb)
		{
			__native_startup_state = __enative_startup_state.__initialized;
			bb = true;
			bk = true;
		}
		if (cy() && !az)
		{
			_initatexit_m();
			az = true;
		}
	}

	internal unsafe static void du()
	{
		if (NeedsUninitialization())
		{
			UninitializeDefaultDomain(null);
		}
	}

	internal unsafe static void eg(object value)
	{
		lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
	}

	internal static object eh()
	{
		ValueType handle = GetLockHandle();
		return handle == null ? null : ((GCHandle)handle).Target;
	}

	internal unsafe static void ei()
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
		RunExitList(ref bo, ref bp, ref bq);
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
	internal unsafe static void fa(CryptoWrapper* wrapper)
	{
		if (*(char**)((byte*)wrapper + 1036) != null)
		{
			delete(*(void**)((byte*)wrapper + 1036));
			*(char**)((byte*)wrapper + 1036) = null;
		}
	}
}

namespace b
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
	/// Its first four bytes are the e handle that holds the module's load-failure message.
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
internal struct e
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
