// Stand-in for the Windows Search index behind OLE DB (System.Data.OleDb with Search.CollatorDSO),
// which exists on Windows only. It holds only the members LocalWindowsSearchProvider calls.
namespace System.Data.OleDb;

public class OleDbException : Exception
{
    public OleDbException(string message) : base(message) { }
}

public sealed class OleDbConnection : IDisposable
{
    public OleDbConnection(string connectionString) => ConnectionString = connectionString;

    public string ConnectionString { get; }

    public void Open() => throw new OleDbException("The search index is not available.");

    public void Dispose() { }
}

public sealed class OleDbCommand : IDisposable
{
    public OleDbCommand(string commandText, OleDbConnection connection)
    {
        CommandText = commandText;
        Connection = connection;
    }

    public string CommandText { get; }
    public OleDbConnection Connection { get; }

    public OleDbDataReader ExecuteReader() => throw new OleDbException("The search index is not available.");

    public void Dispose() { }
}

public sealed class OleDbDataReader : IDisposable
{
    public bool Read() => false;

    public object this[string name] => DBNull.Value;

    public void Dispose() { }
}
