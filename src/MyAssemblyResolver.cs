/*
 * Resolves assembly references for the file whose path is held in Module1.s_pszFileName, for both
 * normal and reflection-only loading. Each resolver rebuilds that path on every call, looks for
 * the requested assembly as "<simple name>.dll" in the same directory, and turns a
 * FileNotFoundException into a plain Exception naming what was missing.
 */
#region using
using System;
using System.Reflection;
using System.IO;
#endregion

internal class MyAssemblyResolver
{
    /// <summary>
    /// Returns the whole file as bytes. Only a missing file is rewrapped; other I/O errors pass
    /// through, and the finally block closes the stream either way.
    /// </summary>
    public static byte[] loadFile(string filename)
    {
        byte[] buffer = null;
        FileStream fs = null;

        try
        {
            fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            buffer = new byte[(int)fs.Length];
            fs.Read(buffer, 0, buffer.Length);

            return buffer;
        }
        catch (FileNotFoundException e)
        {
            throw new Exception("Compilation setup failed. System couldn't find the following library:\n" + filename);
        }
        finally
        {
            if (fs != null)
                fs.Close();
        }
    }

    public static unsafe Assembly MyResolver(object sender, ResolveEventArgs args)
    { 
        String pszFileName = new String(Module1.s_pszFileName);
        byte[] rawAssembly;
        Assembly loadedAssembly = null;

        rawAssembly = loadFile(pszFileName);
        // The inspected file answers its own name; any other reference is read as
        // "<simple name>.dll" beside it.
        AssemblyName requested = new AssemblyName(args.Name);
        if (requested.Name != AssemblyName.GetAssemblyName(pszFileName).Name)
            rawAssembly = loadFile(Path.Combine(Path.GetDirectoryName(pszFileName), requested.Name + ".dll"));

        try
        { 
            // The sender is cast to an AppDomain, and that domain loads the assembly from the raw
            // bytes.
            AppDomain loadingDomain = sender as AppDomain; 
            loadedAssembly = loadingDomain.Load(rawAssembly); 
        }
        catch (FileNotFoundException e)
        {
            throw new Exception("could not find " + args.Name + " for resolving references");
        }

        return loadedAssembly;
    }


    public static unsafe Assembly MyReflectionOnlyResolver(object sender, ResolveEventArgs args)
    {
        string pszFileName = new String(Module1.s_pszFileName);
        Assembly loadedAssembly = null;
        AssemblyName dependency = null;
        String dependencyPath = null;

        dependency = new AssemblyName(args.Name); 
        dependencyPath = Path.Combine(Path.GetDirectoryName(pszFileName), dependency.Name + ".dll");

        if (File.Exists(dependencyPath))
            loadedAssembly = Assembly.ReflectionOnlyLoadFrom(dependencyPath);
        else
        {
            // With no local copy, the full display name goes to the runtime's own reflection-only
            // probing.
            try
            {
                loadedAssembly = Assembly.ReflectionOnlyLoad(args.Name);
            }
            catch (FileNotFoundException e)
            {
                throw new Exception("Can't find " + args.Name + " for reference resolution");
            }
        }

        return loadedAssembly;
    }
}
