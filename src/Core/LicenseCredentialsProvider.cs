using RabbitMQ.Client;
using SecureConnect.Configuration;
using SecureConnect.Models;

namespace SecureConnect.Core;

/// <summary>
/// RabbitMQ credentials provider that uses SecureConnect licensing system
/// to provide credentials based on OAuth2 JWT tokens.
/// </summary>
public class LicenseCredentialsProvider : ICredentialsProvider
{
    /// <summary>
    /// RabbitMQ's OAuth2 scheme ignores the user name and reads the JWT from the password field, so
    /// any fixed value works here.
    /// </summary>
    const string OAuthPlaceholderUserName = "oauth2";
    
    public string Name => "SecureConnect.LicenseCredentialsProvider";

    private readonly ILicenseProvider _licenseProvider;
    private readonly LicenseOptions? _licenseOptions;
    private string? _cachedPassword;
    private DateTime? _tokenExpiry;
    private readonly object _lock = new();

    public LicenseCredentialsProvider(ILicenseProvider licenseProvider, LicenseOptions? licenseOptions = null)
    {
        _licenseProvider = licenseProvider ?? throw new ArgumentNullException(nameof(licenseProvider));
        _licenseOptions = licenseOptions;
    }

    /// <summary>
    /// Called by RabbitMQ.Client when credentials are needed or about to expire.
    /// </summary>
    public async Task<Credentials> GetCredentialsAsync(CancellationToken cancellationToken)
    {
        // Return cached password if we still have plenty of time before expiry
        bool useCached = false;
        string? cachedPassword = null;
        DateTime? cachedExpiry = null;
        lock (_lock)
        {
            // Tokens whose expiry could not be read are never cached; each call then fetches a
            // fresh license.
            if (_cachedPassword != null && _tokenExpiry.HasValue)
            {
                // Use RefreshThresholdSeconds from options or default to 300 seconds
                int thresholdSeconds = _licenseOptions?.RefreshThresholdSeconds ?? 300;
                // Refresh early: with the default 300, a token with 299 seconds left is treated as
                // expired and replaced.
                if ((_tokenExpiry.Value - DateTime.UtcNow).TotalSeconds > thresholdSeconds)
                {
                    useCached = true;
                    cachedPassword = _cachedPassword;
                    cachedExpiry = _tokenExpiry;
                }
            }
        }

        if (useCached && cachedPassword is not null)
        {
            // The validity is recomputed from the absolute expiry, so a cached token reports only
            // its remaining lifetime, not its original one.
            TimeSpan? cachedValidTo = cachedExpiry.HasValue ? (TimeSpan?)(cachedExpiry.Value - DateTime.UtcNow) : null;
            return new Credentials(Name, OAuthPlaceholderUserName, cachedPassword, cachedValidTo);
        }

        // Fetch new license payload
        var license = await _licenseProvider.GetLicenseAsync(cancellationToken);
        // Validity and absolute expiry are read separately; both return null together when the
        // token is not a three-part JWT or lacks a numeric exp claim.
        var validTo = ExtractTokenValidity(license.Token);
        // A null expiry is stored as is, which turns off caching for this token.
        var expiry = ExtractExpiryFromToken(license.Token);

        // Cache the new token
        lock (_lock)
        {
            _cachedPassword = license.Token;
            _tokenExpiry = expiry;
        }

        // Return new credentials
        return new Credentials(Name, OAuthPlaceholderUserName, license.Token, validTo);
    }

    /// <summary>
    /// Extracts validTo TimeSpan from JWT token (time until expiration).
    /// </summary>
    private static TimeSpan? ExtractTokenValidity(string token)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 3)
                return null;

            var payload = parts[1];
            var padded = PadBase64(payload);
            var decodedBytes = Convert.FromBase64String(padded);
            using var doc = System.Text.Json.JsonDocument.Parse(decodedBytes);
            
            if (doc.RootElement.TryGetProperty("exp", out var expElement) && 
                expElement.TryGetInt64(out var expUnix))
            {
                var expiryDateTime = DateTimeOffset.FromUnixTimeSeconds(expUnix).UtcDateTime;
                var timeUntilExpiry = expiryDateTime - DateTime.UtcNow;
                // Clamped at zero so an already-expired token never yields a negative validity.
                return timeUntilExpiry > TimeSpan.Zero ? timeUntilExpiry : TimeSpan.Zero;
            }
        }
        catch
        {
            // Ignore parsing errors
        }
        // Any decode or parse failure lands here, so a malformed token gives null instead of
        // throwing.
        return null;
    }

    /// <summary>
    /// Extracts absolute expiry DateTime from JWT token.
    /// </summary>
    private static DateTime? ExtractExpiryFromToken(string token)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 3)
                return null;

            var payload = parts[1];
            var padded = PadBase64(payload);
            var decodedBytes = Convert.FromBase64String(padded);
            using var doc = System.Text.Json.JsonDocument.Parse(decodedBytes);
            
            if (doc.RootElement.TryGetProperty("exp", out var expElement) && 
                expElement.TryGetInt64(out var expUnix))
            {
                return DateTimeOffset.FromUnixTimeSeconds(expUnix).UtcDateTime;
            }
        }
        catch
        {
            // Ignore parsing errors
        }
        return null;
    }

    /// <summary>
    /// Pads Base64 string to a multiple of 4 characters.
    /// </summary>
    private static string PadBase64(string base64)
    {
        // JWT segments use base64url without padding; this maps them back to standard Base64.
        // Example: a 10-character segment gets 2 '=' to reach 12.
        base64 = base64.Replace('-', '+').Replace('_', '/');
        int mod4 = (int)(base64.Length & 3);
        return mod4 > 0 ? base64 + new string('=', 4 - mod4) : base64;
    }
}
