using Mesai.Services;
using Xunit;

// The tests share the process-wide XDG_DATA_HOME and the stand-in's environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mesai.Tests;

/// <summary>
/// Points the user's local application data folder (XDG_DATA_HOME here) at a new temporary folder
/// for each test, so no test touches the user's own files.
/// </summary>
public abstract class TempHomeTest : IDisposable
{
    protected readonly string Home = Directory.CreateTempSubdirectory("mesai-tests-").FullName;

    protected TempHomeTest() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);

    public void Dispose() => Directory.Delete(Home, true);

    protected static object? Query(DbService db, string sql)
    {
        using var cmd = db.Connection.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }
}
