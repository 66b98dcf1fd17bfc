// ***********************************************************************
// dotnet_generator.cs
//
// Source for the stand-alone .NET assembly generator.
// ***********************************************************************

using System;
using System.IO;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Collections;
using System.Reflection;

using Microsoft.CSharp;
using Microsoft.VisualBasic;

using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind;
using InterSystems.Data.CacheTypes;

namespace dotnet_generator
{

/// <summary>
/// Builds proxy classes from a class list over one connection. Exit codes: 0 on success or help, 1
/// for bad arguments or files, 2 when the connection fails, 3 when generation left warnings, 4 for
/// any other exception, 5 when the assembly fails to compile.
/// </summary>
class dotnet_generatoc
{
    // Prints the command line syntax, which consists of pairs of (string argument).
    // One of the arguments is a file that contains a list of classes or packages that need to be
    // processed (specified with -class-list), that file can contain any white space pattern
    // (that means that the class/package names can be separated with line breaks, but they
    // could all be on one single line, for example).
    //
    // Also, there must be an indication of the output kind, and the output file or directory.
    // There are two ways to specify that:
    //
    // -path and -dir, which are mutually exclusive. If both are given, -path is used and -dir
    // is ignored. If -path ends in ".dll", then the option -sign-key is recognized (and used if given).
    //
    // -dir will be used to generate the object model class library into multiple source files
    // in the specified target folder. When -dir is used, the argument -src-kind is mandatory.
    private static void PrintHelp()
    {
        Console.WriteLine("dotnet_generator -conn conn_str");
        Console.WriteLine("                 -class-list file_name");
        Console.WriteLine("                 -path path_str [-dir dir_str -src-kind cs|vb]");
        Console.WriteLine("                 [-sign-key key_file]");
        Console.WriteLine("                 [-app-nsp namespace]");
        Console.WriteLine("                 [-gen-default-args true|false]");
        Console.WriteLine("                 [-use-cf true|false]");
        Console.WriteLine("                 [-compiler-options options]");
    }

    // Entry point.
    static int Main(string[] args)
    {
        StreamReader reader = null;
        CacheConnection conn = null;
        // The outer catch turns any uncaught exception, such as a Boolean.Parse failure on
        // "-use-cf yes", into exit code 4.
        try
        {
            // If there are no arguments, print the syntax and return.
            if (args.Length == 0 || args.Length % 2 != 0)
            {
                // An odd argument count cannot form option/value pairs, so it shows the syntax and
                // still returns 0 rather than an error code.
                PrintHelp();
                return 0;
            }
            // Gather all the arguments and their associated values in a dictionary and
            // remove them one by one as they're used.
            Dictionary<string, string> argsdict = new Dictionary<string, string>();
            // Arguments are read strictly as pairs, so "-conn x -path y.dll" maps "-conn" to "x"
            // and "-path" to "y.dll". A value is never checked to see whether it looks like an
            // option.
            for (int argindex = 0; argindex < args.Length; argindex += 2)
            {
                // Add throws on a repeated option such as "-dir a -dir b", which the outer catch
                // reports with exit code 4.
                argsdict.Add(args[argindex], args[argindex + 1]);
            }
            if (!argsdict.ContainsKey("-class-list"))       // Ensure the class-list argument was specified.
            {
                Console.Error.WriteLine("Missing -class-list.");
                return 1;
            }
            // Try to open the file with the class/package names.
            try
            {
                // The file is read in the system's default ANSI code page, so names must be saved
                // in that encoding.
                reader = new StreamReader(argsdict["-class-list"], System.Text.Encoding.Default);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Cannot open class list file.");
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            // Every recognised option is removed once it is consumed. Whatever keys remain at the
            // end are treated as unknown arguments.
            argsdict.Remove("-class-list");                 // Remove it from the dictionary once it's successfully used.
            // Check if the generation type is included (-path or -dir), and gather the relevant info.
            string path = null;
            string dir = null;
            GenerationType gentype = GenerationType.GenCSharp;      // Defaults to C#.
            if (argsdict.ContainsKey("-path"))              // Overall assembly generation.
            {         
                path = argsdict["-path"];
                argsdict.Remove("-path");
                // If -dir is found as well, remove it and display a message to that effect.
                if (argsdict.ContainsKey("-dir"))
                {
                    Console.Error.WriteLine("-path and -dir are mutually exclusive. Ignoring -dir.");
                    argsdict.Remove("-dir");
                }
                // -src-kind is not used with -path.
                if (argsdict.ContainsKey("-src-kind"))
                {
                    Console.Error.WriteLine("Ignoring -src-kind since it should be used only with -dir.");
                    argsdict.Remove("-src-kind");
                }
                // Determine which type of generation this is based on the file extension of the target path.
                if (path.EndsWith(".dll"))
                {
                    gentype = GenerationType.GenAssembly;
                }
                else if (path.EndsWith(".cs"))
                {
                    gentype = GenerationType.GenCSharp;
                }
                else if (path.EndsWith(".vb"))
                {
                    gentype = GenerationType.GenVB;
                }
                else
                {
                    Console.Error.WriteLine("Cannot determine generation type (assembly, C#, or VB) from -path.");
                    return 1;
                }
            }
            else if (argsdict.ContainsKey("-dir"))          // Generate multiple source files to a single folder.
            {
                dir = argsdict["-dir"];
                argsdict.Remove("-dir");
                // Only the folder's existence is checked here. It is never created.
                if (!Directory.Exists(dir))
                {
                    Console.Error.WriteLine("Output directory doesn't exist.");
                    return 1;
                }
                if (!argsdict.ContainsKey("-src-kind"))
                {
                    Console.Error.WriteLine("Missing -src-kind.");
                    return 1;
                }
                string langkind = argsdict["-src-kind"];
                argsdict.Remove("-src-kind");
                // Determine which type of generation this is based on the -src-kind value.
                if (langkind == "cs")
                {
                    gentype = GenerationType.GenCSharp;
                }
                else if (langkind == "vb")
                {
                    gentype = GenerationType.GenVB;
                }
                else
                {
                    // Only the exact lowercase values "cs" and "vb" are accepted.
                    Console.Error.WriteLine("Cannot determine generation type (C# or VB) from -scr-kind. Possible values are cs and vb.");
                    return 1;
                }
            }
            else
            {
                Console.Error.WriteLine("Cannot determine the output location and kind from the arguments.");
                return 1;
            }

			// Ensure the connection string argument was specified.
			if (!argsdict.ContainsKey("-conn"))
			{
				Console.Error.WriteLine("Missing -conn.");
				return 1;
			}
			string connectionstring = argsdict["-conn"];
			argsdict.Remove("-conn");

			// Gather all the class/package names included in the given file.
			StringCollection classes = new StringCollection();
			while (!reader.EndOfStream)
			{
				string line = reader.ReadLine();
				// Split(null) splits on any white space, so names may share a line or sit on
				// separate lines. The empty strings left by runs of spaces are skipped.
				string[] words = line.Split(null);
				foreach (string word in words)
					if (word.Length > 0)
						classes.Add(word);
			}

            // See if a key file for an assembly is specified. Display a warning if it's specified even though
            // the generation type is not an assembly, and fail if the assembly key file cannot be found.
            string keyfile = null;
            // The key file's existence is checked only for assembly output. For other outputs the
            // option is consumed without any check, so it cannot trigger the unknown-argument
            // error.
            if (argsdict.ContainsKey("-sign-key"))
            {
                if (gentype != GenerationType.GenAssembly)
                {
                    Console.Error.WriteLine("The output is not an assembly. Ignoring -key.");
                }
                else
                {
                    keyfile = argsdict["-sign-key"];
                    if (!File.Exists(keyfile))
                    {
                        Console.Error.WriteLine("The assembly key file does not exist.");
                        return 1;
                    }
                }
                argsdict.Remove("-sign-key");          
            }

            // Gather the generation options.
            GeneratorOptions opts = new GeneratorOptions();
            if (argsdict.ContainsKey("-app-nsp"))
            {
                opts.AppNamespace = argsdict["-app-nsp"];
                argsdict.Remove("-app-nsp");
            }
            if (argsdict.ContainsKey("-gen-default-args"))
            {
                // Boolean.Parse accepts only "true" or "false", case-insensitive, and throws on
                // anything else.
                opts.GenDefaultArgMethods = Boolean.Parse(argsdict["-gen-default-args"]);
                argsdict.Remove("-gen-default-args");
            }
            if (argsdict.ContainsKey("-use-cf"))
            {
                opts.UseCF = Boolean.Parse(argsdict["-use-cf"]);
                argsdict.Remove("-use-cf");
            }

            // Get the compiler options if provided.
            string compilerOptions = null;
            if (argsdict.ContainsKey("-compiler-options"))
            {
                compilerOptions = argsdict["-compiler-options"];
                argsdict.Remove("-compiler-options");
            }

            // Check for unknown arguments that have not been removed as they've been used.
            if (argsdict.Keys.Count > 0)
            {
                // Only the first remaining unknown key is reported, although several may be left.
                Dictionary<string, string>.KeyCollection.Enumerator unknownKeys = argsdict.Keys.GetEnumerator();
                unknownKeys.MoveNext();
                Console.Error.WriteLine("Unknown argument(s): " + unknownKeys.Current);
                return 1;
            }

			// The connection is opened only after every argument has been validated, so argument
			// mistakes never touch the server.
			conn = new CacheConnection(connectionstring);
			try
			{
				conn.Open();
			}
			catch (CacheException e)
			{
				Console.Error.WriteLine(e.ToString());
				return 2;
			}
            IList warnings = new ArrayList();
            
            // Generate the wrapper files.
            IEnumerator classenumerator = new EnumeratorAdaptor(classes);
            // This stays null for the source-file paths, so the compile check below applies only
            // to assembly output.
            CompilerResults compilerresults = null;
            switch (gentype)
            {
                case GenerationType.GenAssembly:
                    compilerresults = conn.GenAssembly(path, keyfile, compilerOptions, classenumerator, opts, warnings);
                    break;
                case GenerationType.GenCSharp:
                    if (dir != null)
                        conn.GenMultipleSourceFiles(dir, ".cs", new CSharpCodeProvider(), classenumerator, opts, warnings);
                    else
                        conn.GenSourceFile(path, new CSharpCodeProvider(), classenumerator, opts, warnings);
                    break;
                case GenerationType.GenVB:
                    if (dir != null)
                        conn.GenMultipleSourceFiles(dir, ".vb", new VBCodeProvider(), classenumerator, opts, warnings);
                    else
                        conn.GenSourceFile(path, new VBCodeProvider(), classenumerator, opts, warnings);
                    break;
            }
            
            // Check compiler results if there are any.
            if (compilerresults != null && compilerresults.NativeCompilerReturnValue != 0)
            {
                // There were compilation errors.
                Console.Out.WriteLine("The assembly failed to compile.");
                Console.Out.WriteLine("The compiler returned the following errors:");
                // Only errors are printed. Compiler warnings in the same collection are skipped.
                foreach(CompilerError ce in compilerresults.Errors)
                    if (!ce.IsWarning) Console.Out.WriteLine(ce);
                return 5;
            }

            // Check if there were warnings.
            if (warnings.Count == 0)
            {
                Console.WriteLine("Done!");
                return 0;
            }
            foreach (CacheStatus cs in warnings)
            {
                if (cs.Code > 0)
                {
                    Console.Error.WriteLine(cs.Message);
                }
            }
            
            return 3;    
        }
        catch(Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 4;
        }
        finally
        {
            // The class list file and the connection are released on every path.
            if (reader != null) reader.Close();
            if (conn != null) conn.Close();
        }
    }
}

/// <summary>
/// This is a thin pass-through to StringEnumerator with no state of its own. Reset and Current
/// behave exactly as the wrapped enumerator does.
/// </summary>
class EnumeratorAdaptor : IEnumerator
{
    private StringEnumerator m_StringEnumerator;
    internal EnumeratorAdaptor(StringCollection p_Collection)
    {
        m_StringEnumerator = p_Collection.GetEnumerator();
    }
    public void Reset()
    {
        m_StringEnumerator.Reset();
    }
    public object Current
    {
        get
        {
            return m_StringEnumerator.Current;
        }
    }
    
    public bool MoveNext()
    {
        return m_StringEnumerator.MoveNext();
    }
}

}

/// <summary>
/// GenCSharp is the default when neither -path nor -dir sets a kind.
/// </summary>
enum GenerationType : int
{
    GenAssembly = 0,
    GenCSharp,
    GenVB
};
