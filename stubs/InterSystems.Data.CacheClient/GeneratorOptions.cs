// Stand-in for the database client library (see CacheConnection.cs): the options that shape the proxies.

namespace InterSystems.Data.CacheClient.ObjBind
{

public class GeneratorOptions
{
    // Prefix of the proxies' namespaces, followed by a dot.
    public string AppNamespace { get; set; }
    // One more overload for each trailing argument that has a default.
    public bool GenDefaultArgMethods { get; set; }
    // Proxies for the Compact Framework client: no Description attributes.
    public bool UseCF { get; set; }
}

}
