/*
 * Checks the module's state after Module1's static constructor has run, then checks that unloading
 * runs each exit list once, newest entry first. Parallel test runs are turned off because the
 * tests share Module1's static fields and swap the console.
 */
using System;
using System.Collections.Generic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class ModuleTests
{
	static readonly List<string> ran = new List<string>();

	static void First() { ran.Add("first"); }
	static void Second() { ran.Add("second"); }
	static void Process() { ran.Add("process"); }

	/// <summary>
	/// Writes the encoded entry at the decoded end slot, then stores the encoded address of the
	/// next slot. This is the form RunExitList decodes.
	/// </summary>
	static void Append(ref void** end, delegate*<void> entry)
	{
		void** last = (void**)Module1._decode_pointer(end);
		*last = Module1._encode_pointer(entry);
		end = (void**)Module1._encode_pointer(last + 1);
	}

	[Fact]
	public void LoadsOnFirstUse_AndUnloadsOnce()
	{
		Assert.Equal(1, Module1.moduleInitialized);
		Assert.All(new[] { Module1.nativeInitState, Module1.perProcessInitState, Module1.appDomainInitState, Module1.uninitializerInitState },
			state => Assert.Equal(CrtImplementationDetails.Progress.State.Finished, state));
		Assert.True(Module1.perProcessInitialized && Module1.nativeInitialized && Module1.nativeNeedsExit);
		Assert.Equal(__enative_startup_state.__initialized, Module1.__native_startup_state);
		// Both lists report a size of 32 after loading, so RunExitList does not return early.
		Assert.Equal(32U, Module1.__exit_list_size_m);
		Assert.Equal(32U, Module1.__exit_list_size_app_domain);
		Assert.True(Module1.IsLockCreated());
		// There is one lock reference per exit list, and each run of RunExitList drops one.
		Assert.Equal(2, Module1.lockRefCount);

		Append(ref Module1.__onexitend_app_domain, &First);
		Append(ref Module1.__onexitend_app_domain, &Second);
		Append(ref Module1.__onexitend_m, &Process);
		Module1.DomainUnload(null, EventArgs.Empty);
		// The second unload finds both lists already emptied, so no entry runs twice.
		Module1.DomainUnload(null, EventArgs.Empty);

		// The domain list runs newest first, and then the process list runs.
		Assert.Equal(new[] { "second", "first", "process" }, ran);
		Assert.False(Module1.IsLockCreated());
		Assert.True(Module1.lockHandle == null);
		Assert.False(Module1.perProcessInitialized || Module1.nativeInitialized || Module1.nativeNeedsExit);
		Assert.Equal(__enative_startup_state.__uninitialized, Module1.__native_startup_state);
		Assert.Equal(0U, Module1.__exit_list_size_m);
	}
}
