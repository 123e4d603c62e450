/*
 * Tests the reader lock that SqliteTicketStore keeps in a transfer SQLite file's reader_status row
 * 1. TryBeginReadAsync creates the tables in a new file and sets IsRunning to 1. EndReadAsync
 * clears IsRunning and records ErrorMsg. While IsButootaRead is set, TryBeginReadAsync returns
 * false and leaves IsRunning at 0; once the flag is cleared, it succeeds again.
 */
using RalviBex.Services;

namespace RalviBex.Tests;

public class SqliteTicketStoreTests
{
    [Fact]
    public async Task TryBeginRead_WaitsWhileTransferProgramHoldsTheFile()
    {
        var path = TestDatabase.TempFile("db");
        var store = new SqliteTicketStore();

        // A new file gets its tables and is reserved for this reader.
        Assert.True(await store.TryBeginReadAsync(path, CancellationToken.None));
        Assert.Equal(1L, TestDatabase.SqliteScalar(path, "SELECT IsRunning FROM reader_status WHERE RunningId = 1"));

        await store.EndReadAsync(path, "الحساب 3: فشل", CancellationToken.None);
        Assert.Equal(0L, TestDatabase.SqliteScalar(path, "SELECT IsRunning FROM reader_status WHERE RunningId = 1"));
        Assert.Equal("الحساب 3: فشل", TestDatabase.SqliteScalar(path, "SELECT ErrorMsg FROM reader_status WHERE RunningId = 1"));

        TestDatabase.SqliteScalar(path, "UPDATE reader_status SET IsButootaRead = 1");
        Assert.False(await store.TryBeginReadAsync(path, CancellationToken.None));
        Assert.Equal(0L, TestDatabase.SqliteScalar(path, "SELECT IsRunning FROM reader_status WHERE RunningId = 1"));

        TestDatabase.SqliteScalar(path, "UPDATE reader_status SET IsButootaRead = 0");
        Assert.True(await store.TryBeginReadAsync(path, CancellationToken.None));
        // Beginning a new read keeps the ErrorMsg from the last EndReadAsync.
        Assert.Equal("الحساب 3: فشل", TestDatabase.SqliteScalar(path, "SELECT ErrorMsg FROM reader_status WHERE RunningId = 1"));
    }
}
