namespace SecureConnect.Server;

using SecureConnect.Configuration;
using SecureConnect.Core;
using SecureConnect.Server.Handlers;

/// <summary>
/// Provides a fluent API for building and configuring a SecureConnect server.
/// </summary>
public class ServerBuilder
{
    private readonly RabbitMQConfig _config;
    private readonly SecureConnectOptions _options;
    private readonly SecureConnectServer _server;

    /// <summary>
    /// Initializes a new instance of the <see cref="ServerBuilder"/> class.
    /// </summary>
    /// <param name="config">The RabbitMQ configuration.</param>
    /// <param name="options">The server options.</param>
    public ServerBuilder(RabbitMQConfig config, SecureConnectOptions? options = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _options = options ?? new SecureConnectOptions();
        // The server exists from construction, so handlers register straight onto it, and Build
        // returns this same instance every time.
        _server = new SecureConnectServer(_config, _options);
    }

    /// <summary>
    /// Registers a custom command handler.
    /// </summary>
    /// <param name="command">The command name (case-insensitive).</param>
    /// <param name="handler">The handler function.</param>
    /// <returns>The builder for fluent method chaining.</returns>
    public ServerBuilder RegisterHandler(string command, CommandHandler handler)
    {
        // A later registration for the same command replaces an earlier one, so call order decides
        // which handler wins.
        _server.RegisterHandler(command, handler);
        return this;
    }

    /// <summary>
    /// Registers the built-in PING handler.
    /// </summary>
    /// <returns>The builder for fluent method chaining.</returns>
    public ServerBuilder WithPingHandler()
    {
        var pingHandler = new PingHandler();
        // Uses the literal PING, which the server's MessageId detection also maps to.
        _server.RegisterHandler("PING", pingHandler.HandleAsync);
        return this;
    }

    /// <summary>
    /// Registers the built-in file handlers (LIST, RETR, STOR, DELE, MKD, RMD, HASH, ABOR) on a files root.
    /// </summary>
    /// <param name="baseDirectory">The files root that every request path is combined under.</param>
    /// <returns>The builder for fluent method chaining.</returns>
    public ServerBuilder WithFileHandlers(string baseDirectory)
    {
        // Each handler gets its own instance rooted at baseDirectory; the DELE, MKD and HASH
        // constructors throw on a null root.
        _server.RegisterHandler(ProtocolConstants.Commands.List, new ListDirectoryHandler(baseDirectory).HandleAsync);
        _server.RegisterHandler(ProtocolConstants.Commands.Retrieve, new RetrieveFileHandler(baseDirectory).HandleAsync);
        _server.RegisterHandler(ProtocolConstants.Commands.Store, new StoreFileHandler(baseDirectory).HandleAsync);
        _server.RegisterHandler(ProtocolConstants.Commands.Delete, new DeleteFileHandler(baseDirectory).HandleAsync);
        _server.RegisterHandler(ProtocolConstants.Commands.MakeDirectory, new MakeDirectoryHandler(baseDirectory).HandleAsync);
        _server.RegisterHandler(ProtocolConstants.Commands.RemoveDirectory, new RemoveDirectoryHandler(baseDirectory).HandleAsync);
        _server.RegisterHandler(ProtocolConstants.Commands.Hash, new HashFileHandler(baseDirectory).HandleAsync);
        // ABOR is bound to this server's AbortTransfer, so it clears only transfers held by the
        // instance that Build returns.
        _server.RegisterHandler(ProtocolConstants.Commands.Abort, new AbortTransferHandler(_server.AbortTransfer).HandleAsync);
        return this;
    }

    /// <summary>
    /// Registers the built-in SQL handler on a SQLite database.
    /// </summary>
    /// <param name="connectionString">The SQLite connection string.</param>
    /// <returns>The builder for fluent method chaining.</returns>
    public ServerBuilder WithSqlHandler(string connectionString)
    {
        _server.RegisterHandler(ProtocolConstants.Commands.Sql, new SqlQueryHandler(connectionString).HandleAsync);
        return this;
    }

    /// <summary>
    /// Builds and returns the configured SecureConnect server.
    /// </summary>
    /// <returns>The configured server instance.</returns>
    public ISecureConnectServer Build()
    {
        // Build does not start the server; StartAsync must still be called.
        return _server;
    }
}
