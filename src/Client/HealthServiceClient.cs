using System.Diagnostics;
using SecureConnect.Configuration;
using SecureConnect.Core;
using SecureConnect.Models;

namespace SecureConnect.Client
{
    /// <summary>
    /// Client for interacting with the health check service.
    /// </summary>
    public class HealthServiceClient : IHealthServiceClient
    {
        /// <summary>
        /// Owned exclusively by this instance and disposed with it.
        /// </summary>
        private readonly RpcClient _rpcClient;
        private readonly string _queueName;

        private HealthServiceClient(RpcClient rpcClient, string queueName)
        {
            _rpcClient = rpcClient;
            _queueName = queueName;
        }

        /// <summary>
        /// Creates a new instance of the HealthServiceClient class asynchronously.
        /// </summary>
        /// <param name="config">The RabbitMQ connection configuration.</param>
        /// <param name="options">The SecureConnect client configuration options. If null, default options are used.</param>
        /// <param name="licenseOptions">The license configuration options for validation.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the new HealthServiceClient instance.</returns>
        /// <exception cref="ArgumentNullException">Thrown when 'config' is null.</exception>
        public static async Task<HealthServiceClient> CreateAsync(
            RabbitMQConfig config, 
            SecureConnectOptions? options = null, 
            LicenseOptions? licenseOptions = null,
            CancellationToken cancellationToken = default)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            var rpcClient = await RpcClient.CreateAsync(config, options, licenseOptions, cancellationToken);
            // The configured QueueName is the target of every PING.
            return new HealthServiceClient(rpcClient, config.QueueName);
        }

        /// <summary>
        /// Initializes a new instance of the HealthServiceClient class synchronously.
        /// </summary>
        /// <param name="config">The RabbitMQ connection configuration.</param>
        /// <param name="options">The SecureConnect client configuration options. If null, default options are used.</param>
        /// <param name="licenseOptions">The license configuration options for validation.</param>
        /// <exception cref="ArgumentNullException">Thrown when 'config' is null.</exception>
        /// <remarks>
        /// This synchronous constructor may cause deadlocks in async contexts. Use CreateAsync instead when possible.
        /// </remarks>
        [Obsolete("Use CreateAsync instead to avoid deadlocks with async licensing")]
        public HealthServiceClient(
            RabbitMQConfig config, 
            SecureConnectOptions? options = null, 
            LicenseOptions? licenseOptions = null)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            // This may cause deadlocks if called from async contexts - use CreateAsync instead.
            var instance = CreateAsync(config, options, licenseOptions, default).GetAwaiter().GetResult();
            // The copied RpcClient now belongs to this instance. The temporary instance is not
            // used again.
            _rpcClient = instance._rpcClient;
            _queueName = instance._queueName;
        }

        /// <summary>
        /// Pings the server to check connectivity and responsiveness.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Ping result with latency information.</returns>
        public async Task<PingResult> PingAsync(CancellationToken cancellationToken = default)
        {
            var result = new PingResult();
            // Started before the message is built, so latency includes request formatting as well
            // as the round trip.
            var stopwatch = Stopwatch.StartNew();

            try
            {
                // Create PING message with date/time for echo/logging verification
                var pingMessage = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");

                // Send PING request
                var responseData = await _rpcClient.CallChunkedAsync(_queueName, pingMessage, "PING", cancellationToken);

                // Stopped right after the reply arrives, so decoding the response is not counted.
                stopwatch.Stop();

                result.Data = System.Text.Encoding.UTF8.GetString(responseData);
                result.LatencyMs = stopwatch.Elapsed.TotalMilliseconds;
                // Any reply counts as success. The echoed data is not compared with the sent
                // message.
                result.Success = true;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                result.Success = false;
                result.ErrorMessage = ex.Message;
                // On failure, latency measures the time until the exception, cancellation
                // included.
                result.LatencyMs = stopwatch.Elapsed.TotalMilliseconds;
            }

            return result;
        }

        public void Dispose()
        {
            // Always disposes, because every instance created its own RpcClient.
            _rpcClient?.Dispose();
        }
    }
}
