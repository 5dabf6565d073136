/*
 * Turns RabbitMQ settings and optional license options into a ready ConnectionFactory. When a
 * license provider or payload file path is set, BuildAsync first loads the license, merges it into
 * the config and installs a license-backed credentials provider; otherwise the config is used as
 * given. The same call then sets the connection name, recovery and TLS, and caches the loaded
 * license for GetCachedLicense. The auth mode is validated in the constructor, before any build.
 */
using RabbitMQ.Client;
using SecureConnect.Configuration;
using SecureConnect.Models;
using System.Net.Security;
using System.Security.Authentication;

namespace SecureConnect.Core;

/// <summary>
/// Builds ConnectionFactory with support for TLS and license-based authentication
/// </summary>
public class ConnectionFactoryBuilder
{
    private readonly RabbitMQConfig _config;
    private readonly SecureConnectOptions _options;
    private readonly LicenseOptions? _licenseOptions;
    private readonly string? _connectionRole;
    /// <summary>
    /// Set only by BuildAsync when a license is loaded; it stays null before the first build or
    /// when no license source is configured.
    /// </summary>
    private LicensePayload? _cachedLicense;

    public ConnectionFactoryBuilder(
        RabbitMQConfig config,
        SecureConnectOptions? options = null,
        LicenseOptions? licenseOptions = null,
        string? connectionRole = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _options = options ?? new SecureConnectOptions();
        _licenseOptions = licenseOptions;
        _connectionRole = connectionRole;
        ConfigurationValidator.ValidateAuthMode(_config, _licenseOptions);
    }

    public async Task<ConnectionFactory> BuildAsync(CancellationToken cancellationToken = default)
    {
        var effectiveConfig = _config;
        // Either a provider or a non-empty payload path switches to license mode, and the merged
        // config then supplies host, port and credentials below.
        if (_licenseOptions?.Provider != null || !string.IsNullOrEmpty(_licenseOptions?.PayloadFilePath))
        {
            var license = await LoadLicensePayloadAsync(cancellationToken);
            _cachedLicense = license;
            effectiveConfig = ConfigurationValidator.MergeLicenseWithConfig(_config, license);
        }

        var factory = new ConnectionFactory
        {
            HostName = effectiveConfig.HostName,
            Port = effectiveConfig.Port,
            UserName = effectiveConfig.UserName,
            Password = effectiveConfig.Password,
            VirtualHost = effectiveConfig.VirtualHost
        };

        if (!string.IsNullOrEmpty(_connectionRole))
        {
            factory.ClientProvidedName = QueueNaming.BuildConnectionName(_options.AppName, _connectionRole);
        }

        // Checked after the merge, so a license can supply the vhost; an empty or whitespace value
        // fails here, before any connection attempt.
        if (string.IsNullOrWhiteSpace(factory.VirtualHost))
        {
            throw new InvalidOperationException("VirtualHost is not configured. Set VirtualHost to the correct vhost or use '/' for the default vhost.");
        }

        if (_licenseOptions?.Provider != null || !string.IsNullOrEmpty(_licenseOptions?.PayloadFilePath))
        {
            // Prefers the configured provider; otherwise a new FileLicenseProvider over the same
            // path backs the credentials.
            var provider = _licenseOptions?.Provider ?? new FileLicenseProvider(_licenseOptions!.PayloadFilePath!);
            factory.CredentialsProvider = new LicenseCredentialsProvider(provider, _licenseOptions!);
        }

        if (_options.EnableAutoReconnect)
        {
            factory.AutomaticRecoveryEnabled = true;
            factory.TopologyRecoveryEnabled = true;
            // For example, a ReconnectDelayMs of 5000 gives a 5 second recovery interval.
            factory.NetworkRecoveryInterval = TimeSpan.FromMilliseconds(_options.ReconnectDelayMs);
        }

        // Only port 5672 stays plaintext; any other port, such as 5671, enables TLS with the host
        // name as the expected server name. Version None leaves the protocol choice to the
        // operating system.
        if (effectiveConfig.Port != 5672)
        {
            factory.Ssl = new SslOption
            {
                Enabled = true,
                ServerName = effectiveConfig.HostName,
                Version = SslProtocols.None,
                AcceptablePolicyErrors = effectiveConfig.SslAcceptInvalidCerts
                    ? SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateChainErrors
                    : SslPolicyErrors.None
            };
        }

        return factory;
    }

    private async Task<LicensePayload> LoadLicensePayloadAsync(CancellationToken cancellationToken)
    {
        LicensePayload license;

        if (_licenseOptions?.Provider != null)
        {
            license = await _licenseOptions.Provider.GetLicenseAsync(cancellationToken);
        }
        else if (_licenseOptions != null && !string.IsNullOrEmpty(_licenseOptions.PayloadFilePath))
        {
            var fileProvider = new FileLicenseProvider(_licenseOptions.PayloadFilePath);
            license = await fileProvider.GetLicenseAsync(cancellationToken);
        }
        else
        {
            throw new InvalidOperationException("No license provider or file path configured");
        }

        if (_licenseOptions?.RefreshCallback != null && _licenseOptions.RefreshThresholdSeconds > 0)
        {
            var validity = _licenseOptions.Provider?.GetTokenValidityDuration();
            // Refresh needs a callback, a positive threshold and a Provider that reports validity,
            // so a license loaded from the payload file alone is never refreshed here. With a
            // threshold of 300 and 120 seconds left, the callback replaces the license.
            if (validity.HasValue && validity.Value.TotalSeconds < _licenseOptions.RefreshThresholdSeconds)
            {
                license = await _licenseOptions.RefreshCallback(license, cancellationToken);
            }
        }

        return license;
    }

    /// <summary>
    /// Returns the license from the latest BuildAsync, or null if none was loaded.
    /// </summary>
    public LicensePayload? GetCachedLicense() => _cachedLicense;
}
