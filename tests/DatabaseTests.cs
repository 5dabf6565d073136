/*
 * Runs the SQL command end to end. xUnit makes a new instance for each test, so each test gets its
 * own SQLite file with a two-row table, its own queue and server built with the SQL handler, and a
 * connected DatabaseServiceClient. Teardown disposes the client, stops the server and removes the
 * file.
 */
using Microsoft.Data.Sqlite;
using SecureConnect.Client;
using SecureConnect.Configuration;
using SecureConnect.Server;

namespace SecureConnect.Tests;

/// <summary>
/// The SQL command through a server built with <see cref="ServerBuilder.WithSqlHandler"/>, on a SQLite file made here.
/// </summary>
public class DatabaseTests : IAsyncLifetime
{
    /// <summary>
    /// A random name in the temp folder keeps parallel or repeated runs from sharing a database.
    /// </summary>
    private readonly string _databasePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".db");
    private readonly RabbitMQConfig _config = Broker.NewConfig();
    private ISecureConnectServer _server = null!;
    private DatabaseServiceClient _client = null!;

    public async Task InitializeAsync()
    {
        var connectionString = $"Data Source={_databasePath}";
        using (var connection = new SqliteConnection(connectionString))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // Both rows are inserted in one batch, giving rows with id 1 and id 2.
            command.CommandText = "CREATE TABLE fruit (id INTEGER, name TEXT); INSERT INTO fruit VALUES (1, 'apple'), (2, 'pear');";
            command.ExecuteNonQuery();
        }

        // The server reads the same file through its own connections to this connection string.
        _server = await Broker.StartAsync(_config, b => b.WithSqlHandler(connectionString));
        _client = await DatabaseServiceClient.CreateAsync(_config);
    }

    public async Task DisposeAsync()
    {
        _client.Dispose();
        await _server.StopAsync();
        // Pooled connections can keep the file open; clearing the pools lets the delete succeed.
        SqliteConnection.ClearAllPools();
        File.Delete(_databasePath);
    }

    [Fact]
    public async Task SelectGivesColumnsTypesAndRows()
    {
        var result = await _client.ExecuteQueryAsync("SELECT id, name FROM fruit ORDER BY id");

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(new[] { "id", "name" }, result.Columns);
        // The handler reads types on the first row, so the declared INTEGER and TEXT come back in
        // column order.
        Assert.Equal(new[] { "INTEGER", "TEXT" }, result.ColumnTypes);
        Assert.Equal(new[] { new List<string> { "1", "apple" }, new List<string> { "2", "pear" } }, result.Rows);
        // The raw call returns the same CSV text that the parsed result keeps in RawCsv.
        Assert.Equal(result.RawCsv, await _client.ExecuteQueryRawAsync("SELECT id, name FROM fruit ORDER BY id"));
    }

    [Fact]
    public async Task EmptyUnsupportedAndFailingQueriesAreReported()
    {
        // Zero rows produce the handler's empty-result error rather than a header-only CSV.
        var empty = await _client.ExecuteQueryAsync("SELECT id FROM fruit WHERE id > 5");
        Assert.False(empty.Success);
        Assert.Equal("Empty result from query", empty.ErrorMessage);

        // DELETE fails the SELECT prefix check before reaching the database; the next line
        // confirms that both rows remain.
        var delete = await _client.ExecuteQueryAsync("DELETE FROM fruit");
        Assert.Equal("Unsupported statement type", delete.ErrorMessage);
        Assert.Equal(2, (await _client.ExecuteQueryAsync("SELECT id FROM fruit")).Rows.Count);

        // SQLite raises an error for the unknown table, and the handler sends it after the
        // DB-query-error prefix.
        var failed = await _client.ExecuteQueryAsync("SELECT * FROM missing");
        Assert.False(failed.Success);
        Assert.StartsWith("DB Query error: ", failed.ErrorMessage);
    }
}
