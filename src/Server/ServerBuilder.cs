namespace SecureConnect.Server;

using SecureConnect.Configuration;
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
        _server.RegisterHandler("PING", pingHandler.HandleAsync);
        return this;
    }

    /// <summary>
    /// Builds and returns the configured SecureConnect server.
    /// </summary>
    /// <returns>The configured server instance.</returns>
    public ISecureConnectServer Build()
    {
        return _server;
    }
}
