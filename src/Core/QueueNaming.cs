/*
 * Turns an application name into a lowercase name safe for the broker and builds queue and
 * connection names from it plus a role. ResolveAppName falls back to the process's friendly name
 * and then to "app" when sanitizing leaves nothing.
 */
using System.Text;

namespace SecureConnect.Core;

internal static class QueueNaming
{
    public const string Channel = "channel";
    public const string Client = "client";
    public const string Rpc = "rpc";
    public const string Server = "server";
    private const int MaxAppNameLength = 64;

    public static string ResolveAppName(string appName)
    {
        var value = Sanitize(appName);
        if (value.Length > 0)
        {
            return value;
        }

        value = Sanitize(AppDomain.CurrentDomain.FriendlyName);
        return value.Length > 0 ? value : "app";
    }

    public static string BuildQueueName(string appName, string role)
    {
        var resolvedAppName = ResolveAppName(appName);
        // Eight hex digits from a new GUID keep each queue name distinct, giving names like
        // "myapp.channel.1a2b3c4d".
        var suffix = Guid.NewGuid().ToString("N")[..8];
        return $"{resolvedAppName}.{role}.{suffix}";
    }

    public static string BuildConnectionName(string appName, string role)
    {
        return ResolveAppName(appName) + "." + role;
    }

    public static string Sanitize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var sanitized = new StringBuilder(value.Length);
        var previousDash = false;

        foreach (var character in value)
        {
            if (char.IsAsciiLetterOrDigit(character) || character is '.' or '_' or '-')
            {
                sanitized.Append(char.ToLowerInvariant(character));
                previousDash = false;
                continue;
            }

            // Runs of other characters collapse to one dash: "My  App!!" becomes "my-app-", then
            // the trim below gives "my-app".
            if (previousDash)
            {
                continue;
            }

            sanitized.Append('-');
            previousDash = true;
        }

        var result = sanitized.ToString().Trim('-', '.', '_');

        // A loop, so stacked prefixes such as "amq.amq.x" reduce to "x"; RabbitMQ reserves names
        // starting with "amq.".
        while (result.StartsWith("amq.", StringComparison.Ordinal))
        {
            result = result[4..].Trim('-', '.', '_');
        }

        if (result.Length > MaxAppNameLength)
        {
            // Trimming after the cut means the result can end up shorter than 64 characters.
            result = result[..MaxAppNameLength].Trim('-', '.', '_');
        }

        return result;
    }
}
