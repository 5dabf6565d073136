namespace SecureConnect.Server;

using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using SecureConnect.Configuration;
using SecureConnect.Core;
using SecureConnect.Models;

/// <summary>
/// Represents a command handler function that processes incoming messages.
/// </summary>
/// <param name="channel">The RabbitMQ channel.</param>
/// <param name="context">The message context.</param>
/// <param name="data">The message data.</param>
/// <param name="cancellationToken">The cancellation token.</param>
/// <returns>A task that represents the asynchronous operation.</returns>
public delegate Task CommandHandler(IChannel channel, MessageContext context, byte[] data, CancellationToken cancellationToken = default);

/// <summary>
/// Represents the SecureConnect API server.
/// </summary>
public class SecureConnectServer : ISecureConnectServer, IDisposable
{
    private readonly RabbitMQConfig _config;
    private readonly SecureConnectOptions _options;
    private readonly LicenseOptions? _licenseOptions;
    /// <summary>
    /// Handler lookup ignores case, so PING and ping hit the same entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, CommandHandler> _handlers;
    private readonly object _lock = new();
    /// <summary>
    /// Incoming STOR transfers keyed by correlation id; entries leave on completion, on abort or in
    /// the idle sweep.
    /// </summary>
    private readonly ConcurrentDictionary<string, ChunkedRequestBuilder> _incomingChunks;
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _activeTransfers;
    private IConnection? _connection;
    private IChannel? _channel;
    private AsyncEventingBasicConsumer? _consumer;
    private bool _isRunning;

    /// <summary>
    /// Initializes a new instance of the <see cref="SecureConnectServer"/> class.
    /// </summary>
    /// <param name="config">The RabbitMQ configuration.</param>
    /// <param name="options">The server options.</param>
    /// <param name="licenseOptions">The license options.</param>
    public SecureConnectServer(RabbitMQConfig config, SecureConnectOptions? options = null, LicenseOptions? licenseOptions = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _options = options ?? new SecureConnectOptions();
        _licenseOptions = licenseOptions;
        _handlers = new ConcurrentDictionary<string, CommandHandler>(StringComparer.OrdinalIgnoreCase);
        _incomingChunks = new ConcurrentDictionary<string, ChunkedRequestBuilder>();
        _activeTransfers = new ConcurrentDictionary<string, CancellationTokenSource>();
    }

    /// <summary>
    /// Gets a value indicating whether the server is running.
    /// </summary>
    public bool IsRunning
    {
        // Read under the same lock that Start and Stop use to flip the flag.
        get { lock (_lock) { return _isRunning; } }
    }

    /// <summary>
    /// Registers a command handler for a specific command.
    /// </summary>
    /// <param name="command">The command name (case-insensitive).</param>
    /// <param name="handler">The handler function.</param>
    public void RegisterHandler(string command, CommandHandler handler)
    {
        if (string.IsNullOrEmpty(command))
            throw new ArgumentException("Command cannot be null or empty", nameof(command));
        if (handler == null)
            throw new ArgumentNullException(nameof(handler));

        // Registering a command again replaces its handler.
        _handlers[command] = handler;
    }

    /// <summary>
    /// Starts the server.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            if (_isRunning)
                throw new InvalidOperationException("Server is already running");
            
            // The flag is set before connecting, so a second concurrent StartAsync throws instead
            // of opening another connection; the catch resets it on failure.
            _isRunning = true;
        }

        try
        {
            var connectionBuilder = new ConnectionFactoryBuilder(_config, _options, _licenseOptions, "server");
            var factory = await connectionBuilder.BuildAsync(cancellationToken);
            _connection = await factory.CreateConnectionAsync(cancellationToken);
            _channel = await _connection.CreateChannelAsync(null, default);

            // Exclusive and auto-delete: the queue belongs to this connection and goes away when
            // it closes.
            await _channel.QueueDeclareAsync(
                queue: _config.QueueName,
                durable: false,
                exclusive: true,
                autoDelete: true,
                arguments: null,
                passive: false,
                noWait: false,
                cancellationToken: cancellationToken
            );

            _consumer = new AsyncEventingBasicConsumer(_channel);
            _consumer.ReceivedAsync += async (_, ea) =>
            {
                // Messages are handled with no cancellation token, so StopAsync does not cancel a
                // handler that is already running.
                await HandleMessageAsync(ea, CancellationToken.None);
            };

            // With autoAck a message counts as delivered once received; a handler that fails is
            // not redelivered.
            await _channel.BasicConsumeAsync(
                queue: _config.QueueName,
                autoAck: true,
                consumer: _consumer,
                cancellationToken: cancellationToken
            );
        }
        catch
        {
            lock (_lock)
            {
                _isRunning = false;
            }
            // Disposing closes what was opened before the failure.
            _channel?.Dispose();
            _channel = null;
            _connection?.Dispose();
            _connection = null;
            throw;
        }
    }

    /// <summary>
    /// Stops the server.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            if (!_isRunning)
                return;
                
            // Cleared first, under the lock, so only one concurrent stop gets past this point. The
            // channel is closed before its connection.
            _isRunning = false;
        }

        if (_channel != null)
        {
            await _channel.CloseAsync(cancellationToken);
            _channel.Dispose();
            _channel = null;
        }

        if (_connection != null)
        {
            await _connection.CloseAsync(cancellationToken);
            _connection.Dispose();
            _connection = null;
        }
    }

    /// <summary>
    /// Handles incoming messages from RabbitMQ.
    /// </summary>
    /// <param name="ea">The event arguments.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    private async Task HandleMessageAsync(BasicDeliverEventArgs ea, CancellationToken cancellationToken)
    {
        var props = ea.BasicProperties;
        // ToArray copies the body, so it stays valid while later steps slice it or store it, as
        // the STOR metadata path does.
        var body = ea.Body.ToArray();

        var context = new MessageContext
        {
            CorrelationId = props.CorrelationId,
            ReplyTo = props.ReplyTo,
            MessageId = props.MessageId,
            Type = props.Type
        };

        try
        {
            // Check for Chunking header (Type contains sequence number)
            if (!string.IsNullOrEmpty(props.Type) && int.TryParse(props.Type, out int seqNum) && !string.IsNullOrEmpty(props.CorrelationId))
            {
                // Any message with a numeric Type and a correlation id is treated as a chunk and
                // never reaches command detection.
                await HandleChunkedRequestAsync(props.CorrelationId, seqNum, body, context, cancellationToken);
                return;
            }

            // Detect command (like FTP protocol)
            string? command = null;
            if (!string.IsNullOrEmpty(props.MessageId))
            {
                // A command named in MessageId takes precedence over one at the start of the body.
                if (MessageUtilities.MatchesCommand(props.MessageId, "PING"))
                    command = "PING";
                else if (MessageUtilities.MatchesCommand(props.MessageId, "SQL"))
                    command = "SQL";
                else if (MessageUtilities.MatchesCommand(props.MessageId, "LIST"))
                    command = "LIST";
                else if (MessageUtilities.MatchesCommand(props.MessageId, "RETR"))
                    command = "RETR";
                else if (MessageUtilities.MatchesCommand(props.MessageId, "STOR"))
                    command = "STOR";
                else if (MessageUtilities.MatchesCommand(props.MessageId, "DELE"))
                    command = "DELE";
                else if (MessageUtilities.MatchesCommand(props.MessageId, "MKD"))
                    command = "MKD";
                else if (MessageUtilities.MatchesCommand(props.MessageId, "RMD"))
                    command = "RMD";
                else if (MessageUtilities.MatchesCommand(props.MessageId, "HASH"))
                    command = "HASH";
                else if (MessageUtilities.MatchesCommand(props.MessageId, "ABOR"))
                    command = "ABOR";
            }

            if (command == null && body.Length > 0)
            {
                string bodyString = Encoding.UTF8.GetString(body);
                string[] parts = bodyString.Split(' ', 2); // Split into command and rest of body
                if (parts.Length > 0)
                {
                    // Any registered command, including a custom one, can lead the body; the first
                    // word is upper-cased before lookup.
                    string potentialCommand = parts[0].ToUpper();
                    if (_handlers.ContainsKey(potentialCommand))
                    {
                        command = potentialCommand;
                        // If there were parts after the command, update the body to be only the remaining part
                        if (parts.Length > 1)
                        {
                            // The byte offset of the first space matches the string split, since
                            // UTF-8 never uses byte 0x20 inside a multi-byte character. Example:
                            // DELE a.txt leaves a.txt.
                            body = body[(Array.IndexOf(body, (byte)' ') + 1)..];
                        }
                        else
                        {
                            body = Array.Empty<byte>(); // No more arguments
                        }
                    }
                }
            }

            // Handle STOR: store the metadata and wait for chunks before processing
            if (command == "STOR" && !string.IsNullOrEmpty(props.CorrelationId))
            {
                // A transfer idle past the timeout has been given up by its client: its data is dropped.
                foreach (var stale in _incomingChunks.Where(t => DateTime.UtcNow - t.Value.LastActivity > TimeSpan.FromMilliseconds(_options.DefaultTimeoutMs)))
                    _incomingChunks.TryRemove(stale.Key, out _);

                // Store the metadata (JSON with path, totalSize, checksum)
                var builder = _incomingChunks.GetOrAdd(props.CorrelationId, _ => new ChunkedRequestBuilder());
                // Metadata and chunks may arrive in either order: both paths call GetOrAdd on the
                // same correlation id, so they meet in one builder.
                builder.SetMetadata(body);
                // Don't process now - wait for chunks in HandleChunkedRequestAsync
                return;
            }

            if (command != null && _handlers.TryGetValue(command, out var handler) && _channel != null)
            {
                // Any reply is the handler's job; this method sends nothing on success.
                await handler(_channel, context, body, cancellationToken);
            }
            else
            {
                // Send error response for unknown commands
                if (!string.IsNullOrEmpty(context.ReplyTo) && _channel != null)
                {
                    string replyTo = context.ReplyTo;

                    // This reply has no Type, unlike chunked replies.
                    var errorProps = new BasicProperties
                    {
                        CorrelationId = context.CorrelationId
                    };

                    var errorMsg = Encoding.UTF8.GetBytes("Unknown command");
                    await _channel.BasicPublishAsync("", replyTo, false, errorProps, errorMsg, cancellationToken);
                }
            }
        }
        catch (Exception ex)
        {
            // Send error response
            if (!string.IsNullOrEmpty(context.ReplyTo) && _channel != null)
            {
                string replyTo = context.ReplyTo;

                var errorProps = new BasicProperties
                {
                    CorrelationId = context.CorrelationId
                };

                var errorMsg = Encoding.UTF8.GetBytes($"Error processing message: {ex.Message}");
                // A failed error reply is swallowed so the exception does not escape the consumer
                // callback.
                try
                {
                    await _channel.BasicPublishAsync("", replyTo, false, errorProps, errorMsg, cancellationToken);
                }
                catch
                {
                    // Ignore if we can't send the error message
                }
            }
        }
    }

    private async Task HandleChunkedRequestAsync(string correlationId, int sequenceNumber, byte[] data, MessageContext context, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(correlationId))
            return;

        // A chunk that arrives ahead of its STOR metadata opens the builder here.
        var builder = _incomingChunks.GetOrAdd(correlationId, _ => new ChunkedRequestBuilder());

        if (builder.AddChunk(sequenceNumber, data))
        {
            // Request is complete, process it
            try
            {
                var metadata = builder.Metadata;
                // Completion without metadata drops the collected data with no reply.
                if (metadata == null)
                {
                    _incomingChunks.TryRemove(correlationId, out _);
                    return;
                }

                var completeData = builder.GetCompleteData();

                // Determine command from metadata (STOR sends metadata first)
                if (_handlers.TryGetValue("STOR", out var handler) && _channel != null)
                {
                    var storContext = new MessageContext
                    {
                        CorrelationId = context.CorrelationId,
                        ReplyTo = context.ReplyTo,
                        MessageId = context.MessageId,
                        Type = context.Type,
                        ChunkedData = completeData
                    };
                    // The STOR handler gets the metadata as its data and the reassembled bytes in
                    // ChunkedData; only STOR is served by this path.
                    await handler(_channel, storContext, metadata, cancellationToken);
                }
            }
            finally
            {
                // Runs even when the handler throws, so a finished or failed transfer never leaves
                // its builder behind.
                _incomingChunks.TryRemove(correlationId, out _);
                if (_activeTransfers.TryRemove(correlationId, out var cts))
                {
                    cts.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Aborts an ongoing chunked transfer.
    /// </summary>
    /// <param name="correlationId">The correlation ID of the transfer to abort.</param>
    public void AbortTransfer(string correlationId)
    {
        // Chunks that arrive after an abort open a fresh builder without metadata, which is
        // dropped when it completes.
        if (string.IsNullOrEmpty(correlationId))
            return;

        // Cancel the transfer if it's active
        if (_activeTransfers.TryRemove(correlationId, out var cts))
        {
            try
            {
                // Removed before cancelling, so a second abort for the same id finds nothing.
                cts.Cancel();
                cts.Dispose();
            }
            catch
            {
                // Ignore errors when canceling
            }
        }

        // Clean up incomplete chunks
        _incomingChunks.TryRemove(correlationId, out _);
    }

    /// <summary>
    /// Releases all resources used by the server.
    /// </summary>
    public void Dispose()
    {
        // Blocks on the asynchronous stop; on a server that is not running it does nothing.
        StopAsync().GetAwaiter().GetResult();
    }
}
