// Stand-in for the database client library (see CacheConnection.cs): a status that generation
// adds to its warnings; Code > 0 is an error.

namespace InterSystems.Data.CacheTypes
{

public class CacheStatus
{
    public CacheStatus(int code, string message)
    {
        Code = code;
        Message = message;
    }

    public int Code { get; private set; }
    public string Message { get; private set; }
}

}
