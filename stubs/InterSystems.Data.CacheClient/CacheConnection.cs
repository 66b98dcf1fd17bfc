// ***********************************************************************
// CacheConnection.cs
//
// Stand-in for the database client library and its object database server, which can't be had.
// It does not talk to a server: "Server" in the connection string names a folder on this machine,
// and Open() loads the namespace's class dictionary from <Server>/<Namespace>.xml, in the server's
// XML class-export shape. The proxies are generated from that dictionary for real. What is not
// rebuilt: the wire protocol, logins, and the proxies' calls to the server (their methods throw).
// ***********************************************************************

using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using Microsoft.CSharp;

using InterSystems.Data.CacheClient.ObjBind;
using InterSystems.Data.CacheTypes;

namespace InterSystems.Data.CacheClient
{

public class CacheConnection
{
    // The .NET types of the server's data types. Any other % class maps to object.
    private static readonly Dictionary<string, Type> s_DataTypes = new Dictionary<string, Type>
    {
        { "%String", typeof(string) }, { "%Integer", typeof(long) }, { "%Boolean", typeof(bool) },
        { "%Date", typeof(DateTime) }, { "%TimeStamp", typeof(DateTime) },
        { "%Numeric", typeof(decimal) }, { "%Float", typeof(double) }
    };

    private Dictionary<string, string> m_Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private List<XElement> m_Classes;

    // The connection string is "key=value" pairs separated by semicolons. Keys ignore case.
    public CacheConnection(string connectionString)
    {
        foreach (string pair in connectionString.Split(';'))
        {
            string[] keyvalue = pair.Split(new char[] { '=' }, 2);
            if (keyvalue.Length == 2)
                m_Settings[keyvalue[0].Trim()] = keyvalue[1].Trim();
        }
    }

    // Loads the class dictionary of the namespace. Port, User ID and Password are not used.
    public void Open()
    {
        string server = Setting("Server");
        string nsp = Setting("Namespace");
        string file = Path.Combine(server, nsp + ".xml");
        if (!File.Exists(file))
            throw new CacheException("Cannot connect to namespace " + nsp + " on server " + server + ".");
        m_Classes = XDocument.Load(file).Root.Elements("Class").ToList();
    }

    // Lets the class dictionary go. Closing a connection that is not open does nothing.
    public void Close()
    {
        m_Classes = null;
    }

    // Writes the proxies of all the listed classes into one source file.
    public void GenSourceFile(string path, CodeDomProvider provider, IEnumerator classes, GeneratorOptions opts, IList warnings)
    {
        WriteSource(path, provider, BuildUnit(Resolve(classes, warnings), opts));
    }

    // Writes one source file a class into dir, named after the full class name.
    public void GenMultipleSourceFiles(string dir, string ext, CodeDomProvider provider, IEnumerator classes, GeneratorOptions opts, IList warnings)
    {
        foreach (XElement cls in Resolve(classes, warnings))
            WriteSource(Path.Combine(dir, Name(cls) + ext), provider, BuildUnit(new XElement[] { cls }, opts));
    }

    // Compiles the proxies of all the listed classes into an assembly, signed when keyfile is given.
    public CompilerResults GenAssembly(string path, string keyfile, string compilerOptions, IEnumerator classes, GeneratorOptions opts, IList warnings)
    {
        CompilerParameters parameters = new CompilerParameters(new string[] { "System.dll" }, path);
        parameters.CompilerOptions = compilerOptions;
        if (keyfile != null)
            parameters.CompilerOptions += " /keyfile:\"" + keyfile + "\"";
        return new CSharpCodeProvider().CompileAssemblyFromDom(parameters, BuildUnit(Resolve(classes, warnings), opts));
    }

    private string Setting(string key)
    {
        string value;
        return m_Settings.TryGetValue(key, out value) ? value : "";
    }

    private static string Name(XElement element)
    {
        return (string)element.Attribute("name");
    }

    // Each name is a class, or a package whose classes are all taken, and a class is taken once.
    // A name that is neither is added to the warnings, and the rest is still generated.
    private List<XElement> Resolve(IEnumerator classes, IList warnings)
    {
        List<XElement> found = new List<XElement>();
        while (classes.MoveNext())
        {
            string name = (string)classes.Current;
            List<XElement> matches = m_Classes.FindAll(c => Name(c) == name || Name(c).StartsWith(name + "."));
            if (matches.Count == 0)
                warnings.Add(new CacheStatus(1, "Class or package " + name + " does not exist."));
            foreach (XElement cls in matches)
                if (!found.Contains(cls))
                    found.Add(cls);
        }
        return found;
    }

    private static void WriteSource(string path, CodeDomProvider provider, CodeCompileUnit unit)
    {
        using (StreamWriter writer = new StreamWriter(path))
            provider.GenerateCodeFromCompileUnit(unit, writer, new CodeGeneratorOptions());
    }

    private static string ProxyName(string className, GeneratorOptions opts)
    {
        return String.IsNullOrEmpty(opts.AppNamespace) ? className : opts.AppNamespace + "." + className;
    }

    // Each class sits in the namespace of its package.
    private CodeCompileUnit BuildUnit(IEnumerable<XElement> classes, GeneratorOptions opts)
    {
        CodeCompileUnit unit = new CodeCompileUnit();
        Dictionary<string, CodeNamespace> namespaces = new Dictionary<string, CodeNamespace>();
        foreach (XElement cls in classes)
        {
            string name = ProxyName(Name(cls), opts);
            string package = name.Substring(0, name.LastIndexOf('.'));
            CodeNamespace nsp;
            if (!namespaces.TryGetValue(package, out nsp))
            {
                namespaces[package] = nsp = new CodeNamespace(package);
                unit.Namespaces.Add(nsp);
            }
            nsp.Types.Add(BuildClass(cls, name.Substring(package.Length + 1), opts));
        }
        return unit;
    }

    // The proxy derives from its Super's proxy when Super is a class of the dictionary. Each
    // property is a private field behind a public property.
    private CodeTypeDeclaration BuildClass(XElement cls, string name, GeneratorOptions opts)
    {
        CodeTypeDeclaration type = new CodeTypeDeclaration(name);
        string super = (string)cls.Element("Super");
        if (m_Classes.Exists(c => Name(c) == super))
            type.BaseTypes.Add(TypeOf(super, opts));
        Describe(type, cls, opts);
        foreach (XElement property in cls.Elements("Property"))
        {
            CodeMemberField field = new CodeMemberField(TypeOf((string)property.Element("Type"), opts), "m_" + Name(property));
            CodeFieldReferenceExpression fieldref = new CodeFieldReferenceExpression(new CodeThisReferenceExpression(), field.Name);
            CodeMemberProperty member = new CodeMemberProperty();
            member.Name = Name(property);
            member.Type = field.Type;
            member.Attributes = MemberAttributes.Public | MemberAttributes.Final;
            member.GetStatements.Add(new CodeMethodReturnStatement(fieldref));
            member.SetStatements.Add(new CodeAssignStatement(fieldref, new CodePropertySetValueReferenceExpression()));
            Describe(member, property, opts);
            type.Members.Add(field);
            type.Members.Add(member);
        }
        foreach (XElement method in cls.Elements("Method"))
            AddMethods(type, Name(cls), method, opts);
        return type;
    }

    // The method's call to the server is not rebuilt: its body throws. With GenDefaultArgMethods,
    // each trailing argument that has a default gives one more overload without it, which calls
    // the method and passes the defaults on.
    private static void AddMethods(CodeTypeDeclaration type, string className, XElement method, GeneratorOptions opts)
    {
        List<CodeParameterDeclarationExpression> parameters = new List<CodeParameterDeclarationExpression>();
        List<CodeExpression> defaults = new List<CodeExpression>();
        // The formal spec is "arg:%Type=default,...".
        foreach (string arg in ((string)method.Element("FormalSpec") ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = arg.Split(new char[] { ':', '=' }, 3);
            parameters.Add(new CodeParameterDeclarationExpression(TypeOf(parts[1], opts), parts[0]));
            Type clr = DataType(parts[1]) ?? typeof(string);
            defaults.Add(parts.Length < 3 ? null : new CodePrimitiveExpression(Convert.ChangeType(parts[2].Trim('"'), clr, CultureInfo.InvariantCulture)));
        }
        CodeMemberMethod full = AddMethod(type, method, parameters, opts);
        full.Statements.Add(new CodeThrowExceptionStatement(new CodeObjectCreateExpression(typeof(NotSupportedException), new CodePrimitiveExpression(className + "." + full.Name))));
        for (int count = parameters.Count - 1; opts.GenDefaultArgMethods && count >= 0 && defaults[count] != null; count--)
        {
            CodeMemberMethod overload = AddMethod(type, method, parameters.GetRange(0, count), opts);
            CodeMethodInvokeExpression call = new CodeMethodInvokeExpression(null, full.Name);
            foreach (CodeParameterDeclarationExpression parameter in overload.Parameters)
                call.Parameters.Add(new CodeArgumentReferenceExpression(parameter.Name));
            call.Parameters.AddRange(defaults.GetRange(count, defaults.Count - count).ToArray());
            overload.Statements.Add(method.Element("ReturnType") == null ? (CodeStatement)new CodeExpressionStatement(call) : new CodeMethodReturnStatement(call));
        }
    }

    // A public method, static for a class method.
    private static CodeMemberMethod AddMethod(CodeTypeDeclaration type, XElement method, List<CodeParameterDeclarationExpression> parameters, GeneratorOptions opts)
    {
        CodeMemberMethod member = new CodeMemberMethod();
        member.Name = Name(method);
        member.Attributes = MemberAttributes.Public | ((string)method.Element("ClassMethod") == "1" ? MemberAttributes.Static : MemberAttributes.Final);
        if (method.Element("ReturnType") != null)
            member.ReturnType = TypeOf((string)method.Element("ReturnType"), opts);
        member.Parameters.AddRange(parameters.ToArray());
        Describe(member, method, opts);
        type.Members.Add(member);
        return member;
    }

    // A data type, object for any other % class, null for a class of the dictionary.
    private static Type DataType(string type)
    {
        Type clr;
        if (s_DataTypes.TryGetValue(type, out clr))
            return clr;
        return type.StartsWith("%") ? typeof(object) : null;
    }

    // A class of the dictionary maps to its proxy.
    private static CodeTypeReference TypeOf(string type, GeneratorOptions opts)
    {
        Type clr = DataType(type);
        return clr != null ? new CodeTypeReference(clr) : new CodeTypeReference(ProxyName(type, opts), CodeTypeReferenceOptions.GlobalReference);
    }

    // The Compact Framework's runtime lacks the Description attribute, so UseCF leaves it out.
    private static void Describe(CodeTypeMember member, XElement element, GeneratorOptions opts)
    {
        string description = (string)element.Element("Description");
        if (description != null && !opts.UseCF)
            member.CustomAttributes.Add(new CodeAttributeDeclaration("System.ComponentModel.Description", new CodeAttributeArgument(new CodePrimitiveExpression(description))));
    }
}

}
