using System;

/// <summary>
/// The program's start: runs the command named by its first argument on one CryptoWrapper.
/// </summary>
internal class Program
{
	internal unsafe static int Main(string[] args)
	{
		CryptoWrapper* wrapper = (CryptoWrapper*)Module1.@new((uint)sizeof(CryptoWrapper));
		Module1.memset(wrapper, 0, (uint)sizeof(CryptoWrapper));
		int result;
		switch (args.Length == 0 ? "" : args[0])
		{
			default:
				Console.WriteLine("usage: Program COMMAND");
				result = 2;
				break;
		}
		Module1.DeleteWrapper((ICryptoWrapper*)wrapper);
		return result;
	}
}
