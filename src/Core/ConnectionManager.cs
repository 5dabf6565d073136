using RabbitMQ.Client;
using SecureConnect.Configuration;

namespace SecureConnect.Core;

/// <summary>
/// Manages RabbitMQ connections, supporting license-based authentication
/// </summary>
public class ConnectionManager : IConnectionManager, IDisposable
{
    private readonly RabbitMQConfig _config;
    private readonly SecureConnectOptions _options;
    private readonly LicenseOptions? _licenseOptions;
    private IConnection? _connection;
    private readonly object _lock = new();

    public ConnectionManager(RabbitMQConfig config, SecureConnectOptions? options = null, LicenseOptions? licenseOptions = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _options = options ?? new SecureConnectOptions();
        _licenseOptions = licenseOptions;
    }

    /// <summary>
    /// Not locked, so it can read a connection that is being replaced or disposed.
    /// </summary>
    public bool IsConnected => _connection != null && _connection.IsOpen;

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        if (IsConnected)
            return;

        // Async calls are blocked on inside the lock because await is not allowed within a lock
        // statement; this blocks the calling thread during connect. They run on the thread pool,
        // so a caller's synchronization context is not needed to finish them.
        lock (_lock)
        {
            // Rechecked under the lock so two concurrent callers do not both open a connection.
            if (IsConnected)
                return;

            var connectionFactoryBuilder = new ConnectionFactoryBuilder(_config, _options, _licenseOptions);
            var factory = Task.Run(() => connectionFactoryBuilder.BuildAsync(cancellationToken)).GetAwaiter().GetResult();
            // A connection the broker closed is released before it is replaced.
            _connection?.Dispose();
            _connection = Task.Run(() => factory.CreateConnectionAsync(cancellationToken)).GetAwaiter().GetResult();
        }

        await Task.CompletedTask;
    }
    
    public async Task DisconnectAsync(CancellationToken cancellationToken = default)
    {
        // Not locked against ConnectAsync.
        if (_connection != null)
        {
            await _connection.CloseAsync(cancellationToken: cancellationToken);
            _connection.Dispose();
            _connection = null;
        }
    }
    
    public IConnection GetConnection()
    {
        if (_connection == null || !_connection.IsOpen)
            throw new InvalidOperationException("Connection is not open. Call ConnectAsync first.");

        return _connection;
    }

    public async Task<IChannel> CreateChannelAsync(CancellationToken cancellationToken = default)
    {
        var connection = GetConnection();
        return await connection.CreateChannelAsync(cancellationToken: cancellationToken);
    }

    public void Dispose()
    {
        // Blocks on the async close so Dispose can be called from synchronous code.
        DisconnectAsync().GetAwaiter().GetResult();
    }
}
