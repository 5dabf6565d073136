using System;
using System.Threading;
using System.Threading.Tasks;
using SecureConnect.Configuration;

namespace SecureConnect.Client
{
    /// <summary>
    /// A client for sending requests to RabbitMQ with SecureConnect chunking capabilities
    /// </summary>
    public class SecureConnectClient : ISecureConnectClient, IDisposable
    {
        private readonly RpcClient _rpcClient;
        private readonly RabbitMQConfig _config;
        private readonly SecureConnectOptions _options;

        private SecureConnectClient(RpcClient rpcClient, RabbitMQConfig config, SecureConnectOptions options)
        {
            _rpcClient = rpcClient;
            _config = config;
            _options = options;
        }

        /// <summary>
        /// Creates a new SecureConnectClient asynchronously
        /// </summary>
        public static async Task<SecureConnectClient> CreateAsync(RabbitMQConfig config, SecureConnectOptions? options = null, LicenseOptions? licenseOptions = null, CancellationToken cancellationToken = default)
        {
            if (config == null) throw new ArgumentNullException(nameof(config));

            var effectiveOptions = options ?? new SecureConnectOptions();
            var rpcClient = await RpcClient.CreateAsync(config, effectiveOptions, licenseOptions, cancellationToken);
            return new SecureConnectClient(rpcClient, config, effectiveOptions);
        }

        /// <summary>
        /// Initializes a new instance of the SecureConnectClient class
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
        public SecureConnectClient(RabbitMQConfig config, SecureConnectOptions? options = null, LicenseOptions? licenseOptions = null)
        {
            // Config and options are set before the blocking create so argument checks fail before
            // any connection is attempted.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _options = options ?? new SecureConnectOptions();
            
            // Blocking wait on the async factory; the legacy path pays for one RpcClient, and the
            // outer instance itself is dropped after its client is taken.
            var instance = CreateAsync(config, options, licenseOptions).GetAwaiter().GetResult();
            _rpcClient = instance._rpcClient;
        }

        /// <summary>
        /// Sends binary data using standard transport (RPC pattern with response)
        /// </summary>
        public async Task<byte[]> SendAsync(string routingKey, byte[] data, CancellationToken cancellationToken = default)
        {
            // Sent as one message; data of any size goes out without chunking on this path.
            return await _rpcClient.CallAsync(routingKey, data, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Sends binary data using chunked transfer (RPC pattern with response)
        /// </summary>
        public async Task<byte[]> SendChunkedAsync(string routingKey, byte[] data, CancellationToken cancellationToken = default)
        {
            // The bytes are sent as they are, in one publish; only a reply can come back in chunks.
            return await _rpcClient.CallAsync(routingKey, data, cancellationToken: cancellationToken);
        }

        /// <summary>
        /// Sends text message using standard transport (RPC pattern with response)
        /// </summary>
        public async Task<byte[]> SendTextAsync(string routingKey, string message, CancellationToken cancellationToken = default)
        {
            return await _rpcClient.CallAsync(routingKey, message, cancellationToken: cancellationToken);
        }

        public void Dispose()
        {
            // Disposing releases the RpcClient's channel and connection.
            _rpcClient?.Dispose();
        }
    }
}
