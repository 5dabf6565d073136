using System;
using System.Threading;
using System.Threading.Tasks;
using SecureConnect.Models;

namespace SecureConnect.Client
{
    /// <summary>
    /// Interface for calling the DatabaseService via RabbitMQ
    /// </summary>
    public interface IDatabaseServiceClient : IDisposable
    {
        /// <summary>
        /// Executes a database query asynchronously
        /// </summary>
        /// <param name="query">The SQL query to execute</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The query result as a QueryResult object</returns>
        Task<QueryResult?> ExecuteQueryAsync(string query, CancellationToken cancellationToken = default);
        
        /// <summary>
        /// Executes a database query asynchronously and returns the raw JSON response
        /// </summary>
        /// <param name="query">The SQL query to execute</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>The raw JSON response from the DatabaseService</returns>
        Task<string?> ExecuteQueryRawAsync(string query, CancellationToken cancellationToken = default);
    }
}
