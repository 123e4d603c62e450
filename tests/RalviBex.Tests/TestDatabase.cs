using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RalviBex.Data;
using RalviBex.Models;

namespace RalviBex.Tests;

/// <summary>
/// A fresh MariaDB database per test (see scripts/mariadb.sh), migrated as the program migrates
/// it and dropped afterwards. RALVIBEX_TEST_MYSQL overrides the server part of the connection.
/// </summary>
public abstract class TestDatabase : IAsyncLifetime
{
    public static readonly string Server = Environment.GetEnvironmentVariable("RALVIBEX_TEST_MYSQL")
                                           ?? "Server=127.0.0.1;Port=3306;User=ralvibex;Password=ralvibex;";

    protected string DatabaseName { get; } = "rbx_test_" + Guid.NewGuid().ToString("N")[..16];
    protected string ConnectionString => $"{Server}Database={DatabaseName};";

    protected ValridexDbContext NewDb() => Open(ConnectionString);

    public static ValridexDbContext Open(string connectionString) => new(new DbContextOptionsBuilder<ValridexDbContext>()
        .UseMySQL(connectionString).Options);

    public virtual async Task InitializeAsync()
    {
        await using var db = NewDb();
        await db.Database.MigrateAsync();
    }

    public async Task DisposeAsync()
    {
        await using var db = NewDb();
        await db.Database.EnsureDeletedAsync();
    }

    protected async Task<Company> AddCompanyAsync(TicketStorage storage = TicketStorage.MsSql, string? sqlitePath = null)
    {
        await using var db = NewDb();
        var company = new Company { Name = "شركة " + storage, StorageTarget = storage, SqlitePath = sqlitePath };
        db.Companies.Add(company);
        await db.SaveChangesAsync();
        return company;
    }

    /// <summary>The first value of a query on a SQLite file, as the transfer program would read it.</summary>
    public static object? SqliteScalar(string path, string sql)
    {
        using var conn = new SqliteConnection($"Data Source={path};Pooling=false");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    public static string TempFile(string ext) =>
        Path.Combine(Path.GetTempPath(), $"ralvibex-test-{Guid.NewGuid():N}.{ext}");
}
