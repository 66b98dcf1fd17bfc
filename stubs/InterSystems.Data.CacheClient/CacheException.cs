// Stand-in for the database client library (see CacheConnection.cs): the error that Open() throws
// when it cannot connect.

using System;

namespace InterSystems.Data.CacheClient
{

public class CacheException : Exception
{
    public CacheException(string message) : base(message)
    {
    }
}

}
