using System.Text;
using SecureConnect.Configuration;
using SecureConnect.Core;
using SecureConnect.Models;

namespace SecureConnect.Client
{
    /// <summary>
    /// Client for interacting with the database service.
    /// </summary>
    public class DatabaseServiceClient : IDatabaseServiceClient
    {
        /// <summary>
        /// The RPC client and the target queue are fixed at construction; every query goes to this
        /// one queue.
        /// </summary>
        private readonly RpcClient _rpcClient;
        private readonly string _queueName;

        /// <summary>
        /// Private so that outside callers go through CreateAsync, which builds the RpcClient
        /// before the instance exists.
        /// </summary>
        private DatabaseServiceClient(RpcClient rpcClient, string queueName)
        {
            _rpcClient = rpcClient;
            _queueName = queueName;
        }

        /// <summary>
        /// Creates a new instance of the DatabaseServiceClient class asynchronously.
        /// </summary>
        /// <param name="config">The RabbitMQ connection configuration.</param>
        /// <param name="options">The SecureConnect client configuration options. If null, default options are used.</param>
        /// <param name="licenseOptions">The license configuration options for validation.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the new DatabaseServiceClient instance.</returns>
        /// <exception cref="ArgumentNullException">Thrown when 'config' is null.</exception>
        public static async Task<DatabaseServiceClient> CreateAsync(
            RabbitMQConfig config, 
            SecureConnectOptions? options = null, 
            LicenseOptions? licenseOptions = null,
            CancellationToken cancellationToken = default)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            // The RpcClient is created here and owned by the returned instance, so Dispose on this
            // client disposes it.
            var rpcClient = await RpcClient.CreateAsync(config, options, licenseOptions, cancellationToken);
            return new DatabaseServiceClient(rpcClient, config.QueueName);
        }

        /// <summary>
        /// Initializes a new instance of the DatabaseServiceClient class synchronously.
        /// </summary>
        /// <param name="config">The RabbitMQ connection configuration.</param>
        /// <param name="options">The SecureConnect client configuration options. If null, default options are used.</param>
        /// <param name="licenseOptions">The license configuration options for validation.</param>
        /// <exception cref="ArgumentNullException">Thrown when 'config' is null.</exception>
        /// <remarks>
        /// This synchronous constructor may cause deadlocks in async contexts. Use CreateAsync instead when possible.
        /// </remarks>
        [Obsolete("Use CreateAsync instead to avoid deadlocks with async licensing")]
        public DatabaseServiceClient(
            RabbitMQConfig config, 
            SecureConnectOptions? options = null, 
            LicenseOptions? licenseOptions = null)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            // This may cause deadlocks if called from async contexts - use CreateAsync instead.
            var instance = CreateAsync(config, options, licenseOptions, default).GetAwaiter().GetResult();
            // Only the fields of the temporary instance are copied. From here on this object owns
            // that RpcClient.
            _rpcClient = instance._rpcClient;
            _queueName = instance._queueName;
        }

        /// <summary>
        /// Executes a SQL query on the database service.
        /// </summary>
        /// <param name="query">SQL query to execute.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Query result.</returns>
        public async Task<QueryResult> ExecuteQueryAsync(string query, CancellationToken cancellationToken = default)
        {
            // Any failure, including cancellation, is reported through this result rather than
            // thrown.
            var result = new QueryResult();
            try
            {
                // Send SQL query and get CSV response
                var responseData = await _rpcClient.CallChunkedAsync(_queueName, query, "SQL", cancellationToken);
                var response = Encoding.UTF8.GetString(responseData);
                // RawCsv is set before the error check, so callers get the server text even when
                // Success is false.
                result.RawCsv = response;

                // Parse CSV response to check for errors using the shared utility
                if (MessageUtilities.IsErrorMessage(response))
                {
                    // The error text from the server becomes ErrorMessage as is. Columns and Rows
                    // keep their defaults.
                    result.Success = false;
                    result.ErrorMessage = response;
                    return result;
                }

                // Parse CSV response using the shared utility
                var (columns, columnTypes, rows) = MessageUtilities.ParseCsvResponse(response);
                
                result.Columns = columns;
                result.ColumnTypes = columnTypes;
                result.Rows = rows;
                result.Success = true;
            }
            catch (Exception ex)
            {
                // Exceptions are flattened to their message, and the exception object is not kept
                // on the result.
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Executes a SQL query on the database service returning raw CSV response.
        /// </summary>
        /// <param name="query">SQL query to execute.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        /// <returns>Raw CSV string response.</returns>
        public async Task<string> ExecuteQueryRawAsync(string query, CancellationToken cancellationToken = default)
        {
            // Send SQL query and get raw response
            try
            {
                var responseData = await _rpcClient.CallChunkedAsync(_queueName, query, "SQL", cancellationToken);
                return Encoding.UTF8.GetString(responseData);
            }
            catch (Exception ex)
            {
                // Every failure, including OperationCanceledException, is rethrown as
                // InvalidOperationException with the cause kept as the inner exception.
                throw new InvalidOperationException($"Failed to execute query: {ex.Message}", ex);
            }
        }

        public void Dispose()
        {
            // Always disposes the RpcClient, because every instance of this class created its own.
            _rpcClient?.Dispose();
        }
    }
}
