using System.Runtime.InteropServices;
using System.Text.Json;
using SecureConnect.Configuration;
using SecureConnect.Server;

namespace SecureConnect.Host;

/// <summary>
/// Starts the back end: reads its settings, builds the server with every built-in handler and serves until
/// Ctrl+C or SIGTERM.
/// </summary>
public static class Program
{
    /// <summary>
    /// Entry point. The optional first argument is the settings file; by default appsettings.json beside the program.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        var settingsPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var settings = JsonSerializer.Deserialize<HostSettings>(await File.ReadAllTextAsync(settingsPath)) ?? new HostSettings();

        // Relative paths resolve against the current directory.
        var filesRoot = Path.GetFullPath(settings.FilesRoot);
        Directory.CreateDirectory(filesRoot);

        using var server = new ServerBuilder(settings.RabbitMQ)
            .WithPingHandler()
            .WithFileHandlers(filesRoot)
            .WithSqlHandler(settings.SqliteConnectionString)
            .Build();

        var stopRequested = new TaskCompletionSource();
        void OnSignal(PosixSignalContext context)
        {
            context.Cancel = true;
            stopRequested.TrySetResult();
        }
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);

        await server.StartAsync();
        Console.WriteLine($"Listening on queue '{settings.RabbitMQ.QueueName}' at {settings.RabbitMQ.HostName}:{settings.RabbitMQ.Port}, files root '{filesRoot}'. Ctrl+C stops.");

        await stopRequested.Task;
        await server.StopAsync();
        Console.WriteLine("Stopped.");
        return 0;
    }

    /// <summary>
    /// The host's settings file.
    /// </summary>
    private sealed class HostSettings
    {
        /// <summary>
        /// The broker and the queue the server listens on.
        /// </summary>
        public RabbitMQConfig RabbitMQ { get; set; } = new();

        /// <summary>
        /// The folder the file commands work in.
        /// </summary>
        public string FilesRoot { get; set; } = "data/files";

        /// <summary>
        /// The SQLite database the SQL command queries.
        /// </summary>
        public string SqliteConnectionString { get; set; } = "Data Source=data/backend.db";
    }
}
