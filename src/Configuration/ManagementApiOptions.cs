using System;

namespace SecureConnect.Configuration
{
    public class ManagementApiOptions
    {
        public string Host { get; set; } = "localhost";
        public int Port { get; set; } = 15672;
        public bool UseTls { get; set; } = false;
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public bool AcceptInvalidCerts { get; set; } = false;

        public Uri BuildBaseUri()
        {
            var scheme = UseTls ? "https" : "http";
            // Any path given in Host is replaced later, because request paths start with "/".
            return new Uri($"{scheme}://{Host}:{Port}");
        }
    }
}
