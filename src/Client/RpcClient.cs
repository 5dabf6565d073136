/*
 * Sends requests to a named queue through the default exchange and waits for the matching reply on
 * an exclusive reply queue of its own, pairing each reply with its caller by correlation id.
 * CreateAsync builds the connection through ConnectionFactoryBuilder, declares the reply queue,
 * wires one receive handler and starts consuming with automatic acks before any call can be made.
 * Each call puts a TaskCompletionSource into _callbackMapper; the receive handler, the timeout
 * path or the caller's cancellation removes it. A reply with a non-empty Type is a chunk and is
 * gathered in _chunkedHandlers until complete, then handed to the same waiting call.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using SecureConnect.Configuration;
using SecureConnect.Core;

namespace SecureConnect.Client
{
    /// <summary>
    /// RPC Client for handling request-response patterns
    /// </summary>
    public class RpcClient : IDisposable
    {
        private readonly IConnection _connection;
        private readonly IChannel _channel;
        private readonly string _replyQueueName;
        private readonly AsyncEventingBasicConsumer _consumer;
        private readonly SecureConnectOptions _options;
        /// <summary>
        /// Correlation id to the completion source of a waiting call. Whichever path removes an
        /// entry first settles it, so a reply arriving after a timeout or cancellation finds
        /// nothing and is dropped.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<byte[]>> _callbackMapper = new ConcurrentDictionary<string, TaskCompletionSource<byte[]>>();
        /// <summary>
        /// One builder per correlation id while a chunked reply is arriving. It is created by the
        /// first chunk and removed once AddChunk reports the reply complete.
        /// </summary>
        private readonly ConcurrentDictionary<string, ChunkedResponseBuilder> _chunkedHandlers = new ConcurrentDictionary<string, ChunkedResponseBuilder>();

        // Private constructor to enforce async factory pattern
        private RpcClient(IConnection connection, IChannel channel, string replyQueueName, AsyncEventingBasicConsumer consumer, SecureConnectOptions options)
        {
            _connection = connection;
            _channel = channel;
            _replyQueueName = replyQueueName;
            _consumer = consumer;
            _options = options;
        }

        /// <summary>
        /// Indicates if the connection is open
        /// </summary>
        public bool IsOpen => _connection.IsOpen;

        /// <summary>
        /// Event raised when the connection is shut down
        /// </summary>
        public event EventHandler? ConnectionShutdown;

        /// <summary>
        /// Creates a new RpcClient asynchronously
        /// </summary>
        public static async Task<RpcClient> CreateAsync(RabbitMQConfig config, SecureConnectOptions? options = null, LicenseOptions? licenseOptions = null, CancellationToken cancellationToken = default)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));

            var effectiveOptions = options ?? new SecureConnectOptions();
            
            // Build connection factory with license enforcement
            var builder = new ConnectionFactoryBuilder(config, effectiveOptions, licenseOptions, "rpc");
            var factory = await builder.BuildAsync(cancellationToken);

            // Create connection and channel
            var connection = await factory.CreateConnectionAsync(cancellationToken);
            var channel = await connection.CreateChannelAsync();

            // Create a dedicated queue for this RPC client
            var replyQueueName = await channel.QueueDeclareAsync(
                queue: QueueNaming.BuildQueueName(effectiveOptions.AppName, "rpc"),
                durable: false,
                exclusive: true,
                autoDelete: true,
                arguments: null,
                cancellationToken: cancellationToken);

            // Create consumer for responses
            var consumer = new AsyncEventingBasicConsumer(channel);
            
            // The instance exists before the handlers are attached so the lambdas below can
            // capture it and reach its private maps.
            var client = new RpcClient(connection, channel, replyQueueName.QueueName, consumer, effectiveOptions);

            // Wire up connection shutdown event
            connection.ConnectionShutdownAsync += (sender, args) =>
            {
                // Passes the shutdown on through the client's own event, with the client as
                // sender, so subscribers need not see the connection.
                client.ConnectionShutdown?.Invoke(client, EventArgs.Empty);
                return Task.CompletedTask;
            };

            // Subscribe to responses
            consumer.ReceivedAsync += async (model, ea) =>
            {
                // The reply's correlation id is the only key tying it to a waiting call.
                var correlationId = ea.BasicProperties.CorrelationId;
                
                // Check if this is a chunked response
                if (!string.IsNullOrEmpty(ea.BasicProperties.Type))
                {
                    // A non-empty Type marks a chunk, and its text is the chunk's sequence number.
                    // Single-part handling is skipped for that delivery.
                    await client.HandleChunkedResponse(correlationId, ea);
                    return;
                }

                // Handle single-part response
                if (client._callbackMapper.TryRemove(correlationId, out var tcs))
                {
                    // ToArray copies the delivered body, so the waiting caller gets its own array
                    // rather than a view of the delivery buffer.
                    var responseBody = ea.Body.ToArray();
                    tcs.TrySetResult(responseBody);
                }
            };

            // Start consuming
            await channel.BasicConsumeAsync(
                queue: replyQueueName.QueueName,
                autoAck: true,
                consumer: consumer,
                cancellationToken: cancellationToken);

            // Consumption has already started, so a reply to the very first call has a listener.
            return client;
        }

        /// <summary>
        /// Initializes a new instance of the RpcClient class
        /// </summary>
        /// <param name="config">The RabbitMQ configuration</param>
        /// <param name="options">The SecureConnect options</param>
        /// <param name="licenseOptions">The license options</param>
        /// <remarks>
        /// This constructor is provided for legacy compatibility. It blocks on async operations
        /// which can cause deadlocks in certain threading contexts (e.g., MAUI DispatcherQueue).
        /// Use the async CreateAsync method instead.
        /// </remarks>
        [Obsolete("Use CreateAsync instead to avoid deadlocks with async licensing")]
        public RpcClient(RabbitMQConfig config, SecureConnectOptions? options = null, LicenseOptions? licenseOptions = null)
        {
            // Blocks on the async factory and copies the new instance's fields; the receive handler
            // stays bound to that inner instance, so this object shares its maps of pending calls and
            // passes its ConnectionShutdown on.
            var instance = CreateAsync(config, options, licenseOptions).GetAwaiter().GetResult();
            
            _connection = instance._connection;
            _channel = instance._channel;
            _replyQueueName = instance._replyQueueName;
            _consumer = instance._consumer;
            _options = instance._options;
            _callbackMapper = instance._callbackMapper;
            _chunkedHandlers = instance._chunkedHandlers;
            instance.ConnectionShutdown += (sender, args) => ConnectionShutdown?.Invoke(this, args);
        }

        private Task HandleChunkedResponse(string correlationId, BasicDeliverEventArgs ea)
        {
            // Type must hold decimal integer text. The fallback to "0" only applies when Type is
            // null, which the caller has already excluded.
            var sequence = int.Parse(ea.BasicProperties.Type ?? "0");
            var chunkData = ea.Body.ToArray();

            // The first chunk for an id creates the builder, and later chunks for the same id
            // reuse it.
            var builder = _chunkedHandlers.GetOrAdd(correlationId, _ => new ChunkedResponseBuilder());
            
            // AddChunk returns true once the builder holds the whole reply. Until then the chunk
            // is only stored and nothing is completed.
            if (builder.AddChunk(sequence, chunkData))
            {
                // Only the thread that wins this removal goes on to settle the call, so a
                // completed reply is handed over once.
                if (_chunkedHandlers.TryRemove(correlationId, out _))
                {
                    // If the call already timed out or was cancelled, its entry is gone and the
                    // assembled data is discarded.
                    if (_callbackMapper.TryRemove(correlationId, out var tcs))
                    {
                        try
                        {
                            // A failure while assembling the data goes to the waiting caller as
                            // its exception instead of escaping the receive handler.
                            var completeData = builder.GetData();
                            tcs.TrySetResult(completeData);
                        }
                        catch (Exception ex)
                        {
                            tcs.TrySetException(ex);
                        }
                    }
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Makes an RPC call with string message
        /// </summary>
        public async Task<byte[]> CallAsync(string queueName, string message, string? messageId = null, CancellationToken cancellationToken = default)
        {
            // Each call gets a fresh GUID as its correlation id. ReplyTo names this client's reply
            // queue so the responder knows where to answer.
            var props = new BasicProperties
            {
                CorrelationId = Guid.NewGuid().ToString(),
                ReplyTo = _replyQueueName,
                MessageId = messageId
            };

            var messageBytes = Encoding.UTF8.GetBytes(message);

            // RunContinuationsAsynchronously keeps the caller's continuation from running inline
            // on the consumer's thread when the reply handler sets the result.
            var tcs = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The entry is registered before publishing so a reply that arrives very quickly still
            // finds its waiter.
            _callbackMapper[props.CorrelationId] = tcs;

            // Send request
            await _channel.BasicPublishAsync(
                exchange: string.Empty,
                routingKey: queueName,
                mandatory: true,
                basicProperties: props,
                body: messageBytes,
                cancellationToken: cancellationToken);

            // Wait for response with timeout
            using var registration = cancellationToken.Register(() => _callbackMapper.TryRemove(props.CorrelationId, out _));
            
            // The wait ends on whichever comes first: the reply, DefaultTimeoutMs, or the caller's
            // token. For example, with a value of 5000, the linked token fires after 5 seconds;
            // Delay(-1) never finishes by itself, so only that token ends it.
            using (var cts = new CancellationTokenSource(_options.DefaultTimeoutMs))
            using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cts.Token))
            {
                // If the delay task wins, the wait is over without a reply. Caller cancellation
                // also takes this path and surfaces as a TimeoutException.
                if (await Task.WhenAny(tcs.Task, Task.Delay(-1, linkedCts.Token)) != tcs.Task)
                {
                    // Removing the entry makes any late reply for this id find no waiter.
                    _callbackMapper.TryRemove(props.CorrelationId, out _);
                    throw new TimeoutException($"RPC call timed out after {_options.DefaultTimeoutMs}ms");
                }
            }

            // The task is already complete here. Awaiting it unwraps the reply bytes, or rethrows
            // an exception set by the chunk assembly.
            return await tcs.Task;
        }

        /// <summary>
        /// Makes a chunked RPC call with string message
        /// </summary>
        public async Task<byte[]> CallChunkedAsync(string queueName, string message, string? messageId = null, CancellationToken cancellationToken = default)
        {
            // Delegates to the plain string call, so the request goes out in one publish and only
            // the reply may arrive in chunks.
            return await CallAsync(queueName, message, messageId, cancellationToken);
        }

        /// <summary>
        /// Makes an RPC call with binary data
        /// </summary>
        public async Task<byte[]> CallAsync(string queueName, byte[] data, string? messageId = null, CancellationToken cancellationToken = default)
        {
            // Same sequence as the string overload: register the waiter, publish the bytes
            // unchanged, then wait with the same timeout rules.
            var props = new BasicProperties
            {
                CorrelationId = Guid.NewGuid().ToString(),
                ReplyTo = _replyQueueName,
                MessageId = messageId
            };

            var tcs = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            _callbackMapper[props.CorrelationId] = tcs;

            // Send request
            await _channel.BasicPublishAsync(
                exchange: string.Empty,
                routingKey: queueName,
                mandatory: true,
                basicProperties: props,
                body: data,
                cancellationToken: cancellationToken);

            // Wait for response
            using var registration = cancellationToken.Register(() => _callbackMapper.TryRemove(props.CorrelationId, out _));
            using (var cts = new CancellationTokenSource(_options.DefaultTimeoutMs))
            using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cts.Token))
            {
                if (await Task.WhenAny(tcs.Task, Task.Delay(-1, linkedCts.Token)) != tcs.Task)
                {
                    _callbackMapper.TryRemove(props.CorrelationId, out _);
                    throw new TimeoutException($"RPC call timed out after {_options.DefaultTimeoutMs}ms");
                }
            }

            return await tcs.Task;
        }

        /// <summary>
        /// Makes a chunked RPC call with string message and separate binary data
        /// </summary>
        public async Task<byte[]> CallChunkedWithDataAsync(string queueName, string message, byte[] data, string? messageId = null, CancellationToken cancellationToken = default)
        {
            // One id is shared by the header message and every chunk, so the responder can group
            // them and its reply comes back to this call.
            var correlationId = Guid.NewGuid().ToString();
            
            // Send the message (small, not chunked)
            var props = new BasicProperties
            {
                CorrelationId = correlationId,
                ReplyTo = _replyQueueName,
                MessageId = messageId
            };

            var tcs = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The waiter is registered before anything is published, as in CallAsync.
            _callbackMapper[correlationId] = tcs;

            var messageBytes = Encoding.UTF8.GetBytes(message);

            await _channel.BasicPublishAsync(
                exchange: string.Empty,
                routingKey: queueName,
                mandatory: true,
                basicProperties: props,
                body: messageBytes,
                cancellationToken: cancellationToken);

            // Send the data in chunks
            var chunkManager = new ChunkedTransferManager(_options.ChunkSize);
            // The chunk manager is built with ChunkSize. Each chunk it returns carries its own
            // Sequence, which travels in the chunk's Type.
            var chunks = chunkManager.CreateChunks(data, "End of upload");

            foreach (var chunk in chunks)
            {
                // The sequence number goes in Type, the same convention the receive handler reads
                // when chunked replies come back.
                var chunkProps = new BasicProperties
                {
                    CorrelationId = correlationId,
                    ReplyTo = _replyQueueName,
                    MessageId = messageId,
                    Type = chunk.Sequence.ToString()
                };

                // Chunks are published one at a time, in the order CreateChunks returned them. A
                // cancelled token can stop the upload partway.
                await _channel.BasicPublishAsync(
                    exchange: string.Empty,
                    routingKey: queueName,
                    mandatory: true,
                    basicProperties: chunkProps,
                    body: chunk.Data,
                    cancellationToken: cancellationToken);
            }

            // Wait for response
            using var registration = cancellationToken.Register(() => _callbackMapper.TryRemove(correlationId, out _));
            // The timeout only starts after the last chunk is published, so upload time does not
            // count toward DefaultTimeoutMs.
            using (var cts = new CancellationTokenSource(_options.DefaultTimeoutMs))
            using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cts.Token))
            {
                if (await Task.WhenAny(tcs.Task, Task.Delay(-1, linkedCts.Token)) != tcs.Task)
                {
                    _callbackMapper.TryRemove(correlationId, out _);
                    throw new TimeoutException($"RPC call timed out after {_options.DefaultTimeoutMs}ms");
                }
            }

            return await tcs.Task;
        }

        /// <summary>
        /// Pending calls are not settled here. Their waits end only through the timeout or the
        /// caller's token.
        /// </summary>
        public void Dispose()
        {
            // The channel is disposed before the connection that carries it.
            _channel?.Dispose();
            _connection?.Dispose();
        }
    }
}
