// ***********************************************************************
// GeneratorTests.cs
//
// Runs dotnet_generator.exe under mono as its users do, against the USER namespace of the
// server stand-in, which is copied beside the tests.
// ***********************************************************************

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using Xunit;

namespace dotnet_generator.Tests
{

/// <summary>
/// Runs the generator executable under mono as a child process and checks its exit code, its
/// printed output and the files it leaves. xUnit builds a new instance for each test, so each test
/// gets its own temporary folder, seeded with a classes.txt that lists Sample and deleted again by
/// Dispose. Generate is the single way in: it prepends the connection and class list when given
/// classes, runs the process in that folder and collects both output streams. The exit codes
/// checked are 0 on success, 1 for bad arguments, 2 when the server folder cannot be opened, 3 for
/// a missing name, 4 for a bad boolean and 5 when compiling fails.
/// </summary>
public class GeneratorTests : IDisposable
{
    /// <summary>
    /// Holds the executable and USER.xml, so "Server=" + s_Here makes Open read s_Here/USER.xml.
    /// </summary>
    private static readonly string s_Here = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Also the child's working directory, so relative outputs such as Sample.cs or out land here.
    /// </summary>
    private readonly string m_Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public GeneratorTests()
    {
        // Gives the tests that pass their own arguments an existing list, so only the argument
        // under test is wrong.
        File.WriteAllText(Path.Combine(m_Dir, "classes.txt"), "Sample");
    }

    public void Dispose()
    {
        Directory.Delete(m_Dir, true);
    }

    // Runs the generator in the temporary folder and returns its exit code and all that it printed.
    // Given a class list, it writes it to classes.txt and passes that and the server stand-in first.
    private (int Code, string Output) Generate(string classes, params string[] args)
    {
        if (classes != null)
        {
            File.WriteAllText(Path.Combine(m_Dir, "classes.txt"), classes);
            // Caller's arguments follow, e.g. "-path", "Sample.cs" gives -conn
            // Server=<here>;Namespace=USER -class-list classes.txt -path Sample.cs.
            args = new[] { "-conn", "Server=" + s_Here + ";Namespace=USER", "-class-list", "classes.txt" }.Concat(args).ToArray();
        }
        // Quotes each argument so the connection string and paths stay one argument apiece.
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(s_Here, "dotnet_generator.exe") + "\"" + String.Concat(args.Select(a => " \"" + a + "\"")));
        info.WorkingDirectory = m_Dir;
        info.UseShellExecute = false;
        info.RedirectStandardOutput = info.RedirectStandardError = true;
        using (Process process = Process.Start(info))
        {
            // Stderr drains in the background while stdout is read, so neither pipe can fill and
            // stall the child; the result puts stdout before stderr.
            Task<string> errors = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd() + errors.Result;
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }

    private string Read(string file)
    {
        return File.ReadAllText(Path.Combine(m_Dir, file));
    }

    [Fact]
    public void NoArgumentsPrintsTheSyntax()
    {
        var result = Generate(null);
        Assert.Equal(0, result.Code);
        Assert.Contains("-class-list file_name", result.Output);
    }

    [Fact]
    public void CSharpFileHoldsTheProxiesOfThePackage()
    {
        var result = Generate("Sample", "-path", "Sample.cs");
        Assert.Equal(0, result.Code);
        Assert.Contains("Done!", result.Output);
        string source = Read("Sample.cs");
        Assert.Contains("namespace Sample", source);
        Assert.Contains("public class Address", source);
        // The global:: prefix comes from property types that name classes of the dictionary.
        Assert.Contains("public global::Sample.Address Home", source);
        Assert.Contains("public class Employee : global::Sample.Person", source);
    }

    [Fact]
    public void VBFileHoldsTheProxies()
    {
        Assert.Equal(0, Generate("Sample", "-path", "Sample.vb").Code);
        string source = Read("Sample.vb");
        Assert.Contains("Namespace Sample", source);
        Assert.Contains("Public Property Home() As Global.Sample.Address", source);
        Assert.Contains("Inherits Global.Sample.Person", source);
    }

    [Fact]
    public void DirHoldsOneFilePerClass()
    {
        Directory.CreateDirectory(Path.Combine(m_Dir, "out"));
        Assert.Equal(0, Generate("Sample", "-dir", "out", "-src-kind", "cs").Code);
        Assert.Equal(new[] { "Sample.Address.cs", "Sample.Employee.cs", "Sample.Person.cs" },
            Directory.GetFiles(Path.Combine(m_Dir, "out")).Select(Path.GetFileName).OrderBy(f => f));
        // Each file is built from one class alone, so no other proxy appears in it.
        Assert.DoesNotContain("class Address", Read("out/Sample.Person.cs"));
    }

    [Fact]
    public void AssemblyHoldsTheProxyTypes()
    {
        Assert.Equal(0, Generate("Sample", "-path", "Plain.dll").Code);
        Assembly assembly = Assembly.LoadFrom(Path.Combine(m_Dir, "Plain.dll"));
        Type person = assembly.GetType("Sample.Person");
        Assert.Equal(assembly.GetType("Sample.Address"), person.GetProperty("Home").PropertyType);
        // GetMethod would throw on overloads, so this also shows none are added without
        // -gen-default-args.
        Assert.Equal(3, person.GetMethod("Greet").GetParameters().Length);
        // Count is a class method, hence static.
        Assert.True(person.GetMethod("Count").IsStatic);
        Assert.Equal(person, assembly.GetType("Sample.Employee").BaseType);
        Assert.True(person.IsDefined(typeof(DescriptionAttribute), false));
    }

    [Fact]
    public void OptionsShapeTheAssembly()
    {
        // The relative key.snk given to -sign-key resolves in m_Dir.
        Process.Start("sn", "-q -k " + Path.Combine(m_Dir, "key.snk")).WaitForExit();
        Assert.Equal(0, Generate("Sample", "-path", "Options.dll", "-sign-key", "key.snk", "-app-nsp", "MyApp",
            "-gen-default-args", "true", "-use-cf", "true", "-compiler-options", "/doc:Options.xml").Code);
        Assert.True(File.Exists(Path.Combine(m_Dir, "Options.xml")));
        Assembly assembly = Assembly.LoadFrom(Path.Combine(m_Dir, "Options.dll"));
        Assert.NotEmpty(assembly.GetName().GetPublicKey());
        Type person = assembly.GetType("MyApp.Sample.Person");
        // The two trailing arguments have defaults and the first has none, so the overload loop
        // adds the 2- and 1-argument versions and then stops.
        Assert.Equal(new[] { 1, 2, 3 }, person.GetMethods().Where(m => m.Name == "Greet").Select(m => m.GetParameters().Length).OrderBy(n => n));
        Assert.DoesNotContain(assembly.GetTypes().SelectMany(t => t.GetMembers().Append(t)), m => m.IsDefined(typeof(DescriptionAttribute), false));
    }

    /// <summary>
    /// The connection "x" is never opened, so exit 1 shows that these arguments are checked before
    /// connecting; the -src-kind "CS" case shows that the kind is case-sensitive.
    /// </summary>
    [Theory]
    [InlineData("-conn", "x", "-path", "X.cs")]
    [InlineData("-conn", "x", "-class-list", "none.txt", "-path", "X.cs")]
    [InlineData("-class-list", "classes.txt", "-path", "X.cs")]
    [InlineData("-conn", "x", "-class-list", "classes.txt", "-path", "X.cs", "-what", "x")]
    [InlineData("-conn", "x", "-class-list", "classes.txt", "-dir", "none", "-src-kind", "cs")]
    [InlineData("-conn", "x", "-class-list", "classes.txt", "-dir", ".")]
    [InlineData("-conn", "x", "-class-list", "classes.txt", "-dir", ".", "-src-kind", "CS")]
    [InlineData("-conn", "x", "-class-list", "classes.txt", "-path", "X.txt")]
    [InlineData("-conn", "x", "-class-list", "classes.txt", "-path", "X.dll", "-sign-key", "none.snk")]
    public void BadArgumentExits1(params string[] args)
    {
        Assert.Equal(1, Generate(null, args).Code);
    }

    [Fact]
    public void ServerThatIsNotThereExits2()
    {
        // No nowhere/USER.xml exists, so Open throws and its message names the server.
        var result = Generate(null, "-conn", "Server=nowhere;Namespace=USER", "-class-list", "classes.txt", "-path", "X.cs");
        Assert.Equal(2, result.Code);
        Assert.Contains("nowhere", result.Output);
    }

    [Fact]
    public void NameThatDoesNotExistExits3AndTheRestIsWritten()
    {
        // Names are split on spaces and newlines; the missing one is only a warning, so the other
        // two are still written.
        var result = Generate("Sample.Address Nowhere.Thing\nSample.Person", "-path", "X.cs");
        Assert.Equal(3, result.Code);
        Assert.Contains("Nowhere.Thing", result.Output);
        Assert.Contains("class Address", Read("X.cs"));
        Assert.Contains("class Person", Read("X.cs"));
    }

    [Fact]
    public void BadBooleanExits4()
    {
        Assert.Equal(4, Generate("Sample", "-path", "X.cs", "-use-cf", "yes").Code);
    }

    [Fact]
    public void ClassWithoutTheClassItRefersToFailsToCompileAndExits5()
    {
        // Person's Home property refers to Sample.Address, which is not in the unit, so the
        // compiler's error names it.
        var result = Generate("Sample.Person", "-path", "X.dll");
        Assert.Equal(5, result.Code);
        Assert.Contains("The assembly failed to compile.", result.Output);
        Assert.Contains("Address", result.Output);
    }

    [Fact]
    public void ClassListedTwiceIsGeneratedOnce()
    {
        // Without Resolve's check for duplicates, Person would be emitted twice and the assembly
        // would fail to compile.
        Assert.Equal(0, Generate("Sample.Person Sample", "-path", "X.dll").Code);
    }
}

}
