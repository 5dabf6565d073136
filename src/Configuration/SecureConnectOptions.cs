/*
 * Holds tuning values that the client constructors hand on to RpcClient.CreateAsync and the
 * message channel transport. Passing null there selects the default options.
 */
namespace SecureConnect.Configuration
{
    public class SecureConnectOptions
    {
        public string? AppName { get; set; }
        public int ChunkSize { get; set; } = 8192; // 8KB default
        public int DefaultTimeoutMs { get; set; } = 30000; // 30 seconds default
        public int MaxRetryAttempts { get; set; } = 3;
        public bool EnableAutoReconnect { get; set; } = true;
        public int ReconnectDelayMs { get; set; } = 5000;
    }
}
