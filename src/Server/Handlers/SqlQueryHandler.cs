namespace SecureConnect.Server.Handlers;

using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using SecureConnect.Core;

/// <summary>
/// Handles SQL commands by running SELECT statements against a SQLite database.
/// </summary>
public class SqlQueryHandler : ChunkedCommandHandler
{
    private readonly string _connectionString;

    /// <summary>
    /// Initializes a new instance of the <see cref="SqlQueryHandler"/> class.
    /// </summary>
    /// <param name="connectionString">The SQLite connection string.</param>
    public SqlQueryHandler(string connectionString)
    {
        _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
    }

    /// <summary>
    /// Handles the SQL command: line 1 the column names, line 2 the column types, then a line per row.
    /// </summary>
    public async Task HandleAsync(RabbitMQ.Client.IChannel channel, MessageContext context, byte[] data, CancellationToken cancellationToken = default)
    {
        try
        {
            var sql = Encoding.UTF8.GetString(data).Trim();

            if (!sql.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase))
            {
                await SendErrorResponseAsync(channel, context, ProtocolConstants.ErrorMessages.UnsupportedStatement, cancellationToken);
                return;
            }

            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync(cancellationToken);
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            using var reader = await command.ExecuteReaderAsync(cancellationToken);

            if (!await reader.ReadAsync(cancellationToken))
            {
                await SendErrorResponseAsync(channel, context, ProtocolConstants.ErrorMessages.EmptyResult, cancellationToken);
                return;
            }

            // Types are read on the first row, where SQLite can name the type of an undeclared column too.
            var fields = Enumerable.Range(0, reader.FieldCount);
            var csv = new StringBuilder();
            csv.Append(string.Join(",", fields.Select(reader.GetName))).Append('\n');
            csv.Append(string.Join(",", fields.Select(reader.GetDataTypeName))).Append('\n');
            do
            {
                csv.Append(string.Join(",", fields.Select(i => Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)))).Append('\n');
            }
            while (await reader.ReadAsync(cancellationToken));

            await SendChunkedTextResponseAsync(channel, context, csv.ToString(), ProtocolConstants.TerminationMessages.EndOfQuery, cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            await SendErrorResponseAsync(channel, context, $"{ProtocolConstants.ErrorMessages.DbQueryError}: {ex.Message}", cancellationToken);
        }
    }
}
