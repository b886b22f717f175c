/*
 * Tests the permission command's output, and two wrapper helpers called directly on wrappers built
 * the way Main builds them. Permission detail must fit on one line. A second GetPermissionDetail
 * call must leave the pointer at offset 1036 on the newest detail. CopyWrapper must copy only
 * bytes 4 through 1027.
 */
using System;
using Xunit;

public unsafe class WrapperTests
{
	[Fact]
	public void Permission_GivesTheDetailOnOneLine_OrMinusOne()
	{
		(int code, string output) = Run.Main("permission", "LocalIntranet", "UIPermission");
		Assert.Equal(0, code);
		Assert.StartsWith("0 <IPermission class=\"System.Security.Permissions.UIPermission", output);
		// The only newline is the one WriteLine adds at the end.
		Assert.Equal(output.Length - Environment.NewLine.Length, output.IndexOf('\n'));
		Assert.Equal((-1, "-1 " + Environment.NewLine), Run.Main("permission", "LocalIntranet", "FileIOPermission"));
		Assert.Equal((-1, "-1 " + Environment.NewLine), Run.Main("permission", "NoSuchSet", "UIPermission"));
	}

	[Fact]
	public void GetPermissionDetail_ASecondCallReplacesTheFirstDetail()
	{
		CryptoWrapper* wrapper = (CryptoWrapper*)Module1.@new((uint)sizeof(CryptoWrapper));
		Module1.memset(wrapper, 0, (uint)sizeof(CryptoWrapper));
		char* first = null;
		char* second = null;
		fixed (char* set = "LocalIntranet", ui = "UIPermission", dns = "DnsPermission")
		{
			Assert.Equal(0, Module1.GetPermissionDetail(wrapper, set, ui, &first));
			Assert.Contains("UIPermission", new string(first));
			Assert.Equal(0, Module1.GetPermissionDetail(wrapper, set, dns, &second));
		}
		Assert.Contains("DnsPermission", new string(second));
		Assert.True(second == *(char**)((byte*)wrapper + 1036));
		Module1.DeleteWrapper((ICryptoWrapper*)wrapper);
	}

	[Fact]
	public void CopyWrapper_CopiesTheMessageAndNothingElse()
	{
		// Both buffers live on the stack, so DeleteWrapper is not called. The source is filled
		// with 0xAB so that any copied byte shows.
		byte* source = stackalloc byte[sizeof(CryptoWrapper)];
		byte* copy = stackalloc byte[sizeof(CryptoWrapper)];
		for (int i = 0; i < sizeof(CryptoWrapper); i++)
		{
			source[i] = 0xAB;
			copy[i] = 0;
		}
		Module1.CopyWrapper((ICryptoWrapper*)copy, (ICryptoWrapper*)source);
		for (int i = 0; i < sizeof(CryptoWrapper); i++)
		{
			// Bytes 4 to 1027 are the message buffer. Every other byte, the detail pointer
			// included, must stay zero.
			Assert.Equal(i >= 4 && i < 1028 ? 0xAB : 0, copy[i]);
		}
	}
}
