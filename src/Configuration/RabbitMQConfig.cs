/*
 * Holds broker connection settings. The service clients send every RPC request to QueueName, and
 * the whole object is passed to RpcClient.CreateAsync or the message channel transport.
 */
namespace SecureConnect.Configuration
{
    public class RabbitMQConfig
    {
        public string HostName { get; set; } = "localhost";
        public int Port { get; set; } = 5672;
        public string UserName { get; set; } = "guest";
        public string Password { get; set; } = "guest";
        public string VirtualHost { get; set; } = "/";
        public string QueueName { get; set; } = "server_queue";
        public string ExchangeName { get; set; } = string.Empty;
        public string RoutingKey { get; set; } = string.Empty;
        
        public bool SslAcceptInvalidCerts { get; set; } = false;
    }
}
