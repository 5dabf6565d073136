using System.Text.Json;
using SecureConnect.Models;

namespace SecureConnect.Configuration;

/// <summary>
/// Provides in-memory license payload storage, useful for testing scenarios or when
/// license data needs to be passed programmatically without persisting to disk.
/// </summary>
public class InMemoryLicenseProvider : ILicenseProvider
{
    /// <summary>
    /// The payload never changes, so no caching or locking is needed.
    /// </summary>
    private readonly LicensePayload _payload;

    public InMemoryLicenseProvider(LicensePayload payload)
    {
        _payload = payload ?? throw new ArgumentNullException(nameof(payload));
    }

    public Task<LicensePayload> GetLicenseAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(_payload);
    }

    /// <summary>
    /// Gets the token validity duration from the license payload.
    /// </summary>
    public TimeSpan? GetTokenValidityDuration()
    {
        try
        {
            // Parsed on every call, so the result shrinks as time passes.
            var parts = _payload.Token.Split('.');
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
                // Negative once expired; malformed tokens give null.
                return expiryDateTime - DateTime.UtcNow;
            }
        }
        catch
        {
            // Ignore parsing errors
        }
        return null;
    }

    private static string PadBase64(string base64)
    {
        base64 = base64.Replace('-', '+').Replace('_', '/');
        int mod4 = (int)(base64.Length & 3);
        return mod4 > 0 ? base64 + new string('=', 4 - mod4) : base64;
    }
}
