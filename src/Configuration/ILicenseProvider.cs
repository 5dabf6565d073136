using SecureConnect.Models;

namespace SecureConnect.Configuration;

/// <summary>
/// Provides a license payload for client token generation.
/// Implementations may request a fresh license from an external provider.
/// </summary>
public interface ILicenseProvider
{
    /// <summary>
    /// Gets the license payload used by the client to generate secure tokens.
    /// </summary>
    Task<LicensePayload> GetLicenseAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets an optional token validity override.
    /// Return null to keep SecureConnect token settings.
    /// </summary>
    TimeSpan? GetTokenValidityDuration();
}
