using SecureConnect.Models;

namespace SecureConnect.Configuration;

public class ConfigurationValidator
{
    /// <summary>
    /// Validates that at least one authentication mode is configured.
    /// </summary>
    public static void ValidateAuthMode(RabbitMQConfig rabbitMqConfig, LicenseOptions? licenseOptions)
    {
        if (rabbitMqConfig == null)
            throw new ArgumentNullException(nameof(rabbitMqConfig));

        // Either half of the classic credentials counts as configured.
        bool hasClassic = !string.IsNullOrEmpty(rabbitMqConfig.UserName) || 
                          !string.IsNullOrEmpty(rabbitMqConfig.Password);
        // A provider or a payload file path each count as licensing.
        bool hasLicensing = licenseOptions?.Provider != null || 
                            !string.IsNullOrEmpty(licenseOptions?.PayloadFilePath);
        
        if (!hasLicensing && !hasClassic)
            throw new InvalidOperationException(
                "No authentication configured. Either set classic credentials (UserName/Password) or configure licensing (Provider/PayloadFilePath).");
    }

    /// <summary>
    /// Merges license payload with RabbitMQ config to create connection config.
    /// License provides server endpoint and token; RabbitMQ config provides queue/exchange settings.
    /// </summary>
    public static RabbitMQConfig MergeLicenseWithConfig(RabbitMQConfig rabbitMqConfig, LicensePayload licensePayload)
    {
        if (rabbitMqConfig == null)
            throw new ArgumentNullException(nameof(rabbitMqConfig));
        if (licensePayload == null)
            throw new ArgumentNullException(nameof(licensePayload));

        // Endpoint and credentials come only from the license; of the original config, only TLS
        // and queue/exchange/routing settings are kept.
        return new RabbitMQConfig
        {
            HostName = licensePayload.ServerAddress,
            Port = licensePayload.Port,
            VirtualHost = licensePayload.VirtualHost,
            UserName = "oauth2",  // Technical identifier for JWT auth
            Password = licensePayload.Token,  // Token as password (JWT is passed via PLAIN SASL)
            SslAcceptInvalidCerts = rabbitMqConfig.SslAcceptInvalidCerts,
            QueueName = rabbitMqConfig.QueueName,
            ExchangeName = rabbitMqConfig.ExchangeName,
            RoutingKey = rabbitMqConfig.RoutingKey
        };
    }
}
