/*
 * Runs one of four commands, chosen by the first argument, against a single zeroed CryptoWrapper
 * that Main allocates first and deletes before it returns the command's result as the exit code.
 * The find and permission commands print their result code followed by text that the Module1 call
 * leaves behind. The import command filters a certificate collection and stores each certificate
 * the filter keeps. The inspect command loads one assembly twice, with resolvers that read its
 * path from Module1.s_pszFileName.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// The program's start: runs the command named by its first argument on one CryptoWrapper.
/// </summary>
internal class Program
{
	internal unsafe static int Main(string[] args)
	{
		CryptoWrapper* wrapper = (CryptoWrapper*)Module1.@new((uint)sizeof(CryptoWrapper));
		// Zeroing leaves the message at offset 4 empty and the detail pointer at offset 1036 null,
		// which is how "no message" and "no detail held" are read later.
		Module1.memset(wrapper, 0, (uint)sizeof(CryptoWrapper));
		int result;
		// With no arguments the switch sees an empty string, which no case matches. A case whose
		// argument count is wrong also falls through to usage.
		switch (args.Length == 0 ? "" : args[0])
		{
			case "find" when args.Length == 2:
				fixed (char* thumbprint = args[1])
				{
					result = Module1.FindCertificateByThumbprint(wrapper, thumbprint);
				}
				// The message buffer starts 4 bytes into the wrapper. On a match it stays empty,
				// so the output is "0 " alone.
				Console.WriteLine(result + " " + new string((char*)((byte*)wrapper + 4)));
				break;
			case "import" when args.Length == 2 || args.Length == 3:
				X509Certificate2Collection certificates = new X509Certificate2Collection();
				// With no third argument the password is null. PersistKeySet keeps the imported
				// private keys.
				certificates.Import(args[1], args.Length == 3 ? args[2] : null, X509KeyStorageFlags.PersistKeySet);
				X509Certificate2Collection kept = new X509Certificate2Collection();
				// Only certificates the filter adds to kept are stored and printed. The filter's
				// result is printed after their thumbprints.
				result = Module1.FilterCodeSigningCertificates(wrapper, certificates, kept);
				foreach (X509Certificate2 certificate in kept)
				{
					Module1.AddCertificateToStore(wrapper, certificate);
					Console.WriteLine(certificate.Thumbprint);
				}
				Console.WriteLine(result);
				break;
			case "permission" when args.Length == 3:
				char* detail = null;
				fixed (char* setName = args[1], permissionName = args[2])
				{
					result = Module1.GetPermissionDetail(wrapper, setName, permissionName, &detail);
				}
				// If no detail was set, detail is still null, and new string(null) gives an empty
				// string, so the output is "-1 ".
				Console.WriteLine(result + " " + new string(detail));
				break;
			case "inspect" when args.Length == 2:
				string path = Path.GetFullPath(args[1]);
				// The resolvers read this as a null-terminated UTF-16 string, so it goes into
				// unmanaged memory. They are registered before the loads that may raise them.
				Module1.s_pszFileName = (char*)Marshal.StringToHGlobalUni(path);
				AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += MyAssemblyResolver.MyReflectionOnlyResolver;
				AppDomain.CurrentDomain.AssemblyResolve += MyAssemblyResolver.MyResolver;
				foreach (Type type in Assembly.ReflectionOnlyLoadFrom(path).GetTypes())
				{
					Console.WriteLine(type.FullName + " : " + type.BaseType);
				}
				Console.WriteLine(Assembly.Load(AssemblyName.GetAssemblyName(path)).FullName);
				result = 0;
				break;
			default:
				Console.WriteLine("usage: Program find THUMBPRINT | import FILE [PASSWORD] | permission SETNAME PERMISSION | inspect FILE");
				result = 2;
				break;
		}
		Module1.DeleteWrapper((ICryptoWrapper*)wrapper);
		return result;
	}
}
