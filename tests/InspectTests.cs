/*
 * Tests the inspect command and both resolvers against small assemblies compiled into fresh
 * temporary folders. The first test compiles a library and a file whose class derives from the
 * library's class. It runs inspect while another stream holds the file open, then checks the
 * printed types, the empty Location of the loaded assembly, and that the base type comes from the
 * library beside the file. The second test sets Module1.s_pszFileName directly and checks
 * resolution from the current directory and from the framework. It also checks the messages for
 * references that cannot be found.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.CSharp;
using Xunit;

public unsafe class InspectTests
{
	/// <summary>
	/// Compiles source into name.dll in folder, referencing the given assemblies.
	/// </summary>
	static string Compile(string folder, string name, string source, params string[] references)
	{
		CompilerParameters parameters = new CompilerParameters(references, Path.Combine(folder, name + ".dll"));
		CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
		// Any compile error fails the test here rather than later, when the assembly is loaded.
		Assert.Empty(results.Errors);
		// The output path is returned so that one compiled assembly can be passed as a reference
		// to the next compile.
		return parameters.OutputAssembly;
	}

	[Fact]
	public void Inspect_ListsTypesWithTheirBaseTypes_AndLoadsTheFileByName()
	{
		string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		string library = Compile(folder, "InspectedLibrary", "public class Shape {}");
		// Circle's base class lives in the library, so inspecting the file needs a resolver that
		// finds InspectedLibrary.
		string file = Compile(folder, "InspectedFile", "public class Circle : Shape {}", library);

		int code;
		string output;
		// Another reader holds the file open while the command loads it.
		using (File.OpenRead(file))
		{
			(code, output) = Run.Main("inspect", file);
		}

		Assert.Equal(0, code);
		Assert.Equal("Circle : Shape" + Environment.NewLine + "InspectedFile, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null" + Environment.NewLine, output);
		Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().Single(assembly => assembly.GetName().Name == "InspectedFile");
		// An empty Location is what an assembly loaded from a byte array reports, unlike one
		// loaded from its path.
		Assert.Equal("", loaded.Location);
		// The reference is resolved at run time to the library beside the file.
		Assert.Equal("InspectedLibrary", loaded.GetType("Circle").BaseType.Assembly.GetName().Name);
	}

	[Fact]
	public void Resolvers_FindByName_OrReportWhatIsMissing()
	{
		string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
		string library = Compile(folder, "BesideLibrary", "public class Beside {}");
		string directory = Directory.GetCurrentDirectory();
		// A bare file name makes the resolver look in the current directory. The old directory is
		// restored in finally, so a failed assertion cannot leave it changed.
		Directory.SetCurrentDirectory(folder);
		try
		{
			// A file name without a directory part finds its references in the current directory.
			Module1.s_pszFileName = (char*)Marshal.StringToHGlobalUni("Inspected.dll");
			Assert.Equal(library, MyAssemblyResolver.MyReflectionOnlyResolver(AppDomain.CurrentDomain, new ResolveEventArgs("BesideLibrary")).Location);
		}
		finally
		{
			Directory.SetCurrentDirectory(directory);
		}
		// A random path that does not exist leaves nothing beside the file, so the next cases
		// either resolve from the framework or fail.
		Module1.s_pszFileName = (char*)Marshal.StringToHGlobalUni(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".dll"));

		Assert.Equal("System", MyAssemblyResolver.MyReflectionOnlyResolver(AppDomain.CurrentDomain, new ResolveEventArgs(typeof(Uri).Assembly.FullName)).GetName().Name);
		// A name found nowhere makes the reflection-only resolver throw a plain Exception that
		// quotes the whole requested name.
		Exception missing = Assert.Throws<Exception>(() => MyAssemblyResolver.MyReflectionOnlyResolver(AppDomain.CurrentDomain, new ResolveEventArgs("NoSuchLibrary, Version=1.0.0.0")));
		Assert.Equal("Can't find NoSuchLibrary, Version=1.0.0.0 for reference resolution", missing.Message);
		Exception gone = Assert.Throws<Exception>(() => MyAssemblyResolver.MyResolver(AppDomain.CurrentDomain, new ResolveEventArgs("Gone")));
		Assert.StartsWith("Compilation setup failed", gone.Message);
	}
}
