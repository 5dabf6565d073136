namespace SecureConnect.Configuration;

/// <summary>
/// Configuration options for license-based authentication and lifecycle management.
/// </summary>
public class LicenseOptions
{
    /// <summary>
    /// License provider used to retrieve the license payload.
    /// </summary>
    public ILicenseProvider? Provider { get; set; }

    /// <summary>
    /// Path to the license payload file on disk (if using FileLicenseProvider)
    /// </summary>
    public string? PayloadFilePath { get; set; }

    /// <summary>
    /// Time threshold in seconds before token expiry to trigger a refresh attempt.
    /// Defaults to 300 seconds (5 minutes).
    /// </summary>
    public int RefreshThresholdSeconds { get; set; } = 300;

    /// <summary>
    /// Asynchronous callback to refresh the license token. Returns the new payload.
    /// </summary>
    public Func<Models.LicensePayload, CancellationToken, Task<Models.LicensePayload>>? RefreshCallback { get; set; }
}
