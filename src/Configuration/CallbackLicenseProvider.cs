using System.Text.Json;
using SecureConnect.Models;

namespace SecureConnect.Configuration;

/// <summary>
/// Loads license payload from a user-provided callback function.
/// Useful for custom secret stores, environment variables, or dynamic license sources.
/// </summary>
public class CallbackLicenseProvider : ILicenseProvider
{
    private readonly Func<CancellationToken, Task<LicensePayload>> _callback;
    private LicensePayload? _cachedPayload;
    private DateTime? _cachedAt;
    private readonly object _lock = new();

    public CallbackLicenseProvider(Func<CancellationToken, Task<LicensePayload>> callback)
    {
        _callback = callback ?? throw new ArgumentNullException(nameof(callback));
    }

    /// <summary>
    /// Retrieves the license payload from the user-provided callback.
    /// </summary>
    public async Task<LicensePayload> GetLicenseAsync(CancellationToken cancellationToken = default)
    {
        // Check cached payload
        lock (_lock)
        {
            // The callback result is reused for 60 seconds, regardless of the token's own expiry.
            if (_cachedPayload != null && _cachedAt.HasValue)
            {
                // Cache for 60 seconds
                if ((DateTime.UtcNow - _cachedAt.Value).TotalSeconds < 60)
                    return _cachedPayload;
            }
        }

        // Call user callback
        var payload = await _callback(cancellationToken);

        // Cache the result
        lock (_lock)
        {
            _cachedPayload = payload;
            _cachedAt = DateTime.UtcNow;
        }

        return payload;
    }

    /// <summary>
    /// Gets the token validity duration from the cached license payload.
    /// </summary>
    public TimeSpan? GetTokenValidityDuration()
    {
        lock (_lock)
        {
            if (_cachedPayload == null)
                return null;
        }

        // The token is read after the lock is released, so a concurrent ClearCache can null the
        // payload between the check and here.
        try
        {
            var parts = _cachedPayload.Token.Split('.');
            if (parts.Length != 3)
                return null;

            var payload = parts[1];
            var padded = PadBase64(payload);
            var decodedBytes = Convert.FromBase64String(padded);
            using var doc = JsonDocument.Parse(decodedBytes);
            
            if (doc.RootElement.TryGetProperty("exp", out var expElement) && 
                expElement.TryGetInt64(out var expUnix))
            {
                var expiryDateTime = DateTimeOffset.FromUnixTimeSeconds(expUnix).UtcDateTime;
                // Unlike the credentials provider, this is not clamped and can be negative for an
                // expired token.
                return expiryDateTime - DateTime.UtcNow;
            }
        }
        catch
        {
            // Ignore parsing errors
        }
        return null;
    }

    /// <summary>
    /// Clears the cached license payload.
    /// </summary>
    public void ClearCache()
    {
        lock (_lock)
        {
            _cachedPayload = null;
            _cachedAt = null;
        }
    }

    private static string PadBase64(string base64)
    {
        base64 = base64.Replace('-', '+').Replace('_', '/');
        int mod4 = (int)(base64.Length & 3);
        return mod4 > 0 ? base64 + new string('=', 4 - mod4) : base64;
    }
}
