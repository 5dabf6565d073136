namespace SecureConnect.Server;

/// <summary>
/// Represents a SecureConnect server as returned by <see cref="ServerBuilder.Build"/>.
/// </summary>
public interface ISecureConnectServer : IDisposable
{
    /// <summary>
    /// Gets a value indicating whether the server is running.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Registers a command handler for a specific command.
    /// </summary>
    /// <param name="command">The command name (case-insensitive).</param>
    /// <param name="handler">The handler function.</param>
    void RegisterHandler(string command, CommandHandler handler);

    /// <summary>
    /// Starts the server.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stops the server.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    Task StopAsync(CancellationToken cancellationToken = default);
}
