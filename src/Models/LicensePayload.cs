namespace SecureConnect.Models;

/// <summary>
/// License payload that names the broker endpoint and carries the token the broker validates
/// </summary>
public class LicensePayload
{
    /// <summary>
    /// Broker host name or address
    /// </summary>
    public string ServerAddress { get; set; } = string.Empty;

    /// <summary>
    /// Broker AMQP port
    /// </summary>
    public int Port { get; set; }

    /// <summary>
    /// Broker virtual host
    /// </summary>
    public string VirtualHost { get; set; } = string.Empty;

    /// <summary>
    /// Token (JWT) presented to the broker as the password
    /// </summary>
    public string Token { get; set; } = string.Empty;
}
