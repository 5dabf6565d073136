/*
 * Runs the built host program as a separate dotnet process, with a settings file written to a
 * temporary folder. The test waits for the host's first output line, then drives ping,
 * directory-listing and query clients against it. It then sends SIGTERM and expects exit code 0
 * and a final "Stopped." line. The finally block removes the temporary folder and any host process
 * still alive.
 */
using System.Diagnostics;
using System.Text.Json;
using SecureConnect.Client;

namespace SecureConnect.Tests;

/// <summary>
/// The start program, run as its users run it, with a settings file of the test's own.
/// </summary>
public class HostTests
{
    [Fact]
    public async Task TheStartProgramServesEveryCommandAndStopsOnSigterm()
    {
        var work = Directory.CreateTempSubdirectory("host").FullName;
        var config = Broker.NewConfig();
        var settingsPath = Path.Combine(work, "settings.json");
        // The anonymous object's property names become the JSON keys, and the whole config object
        // is nested under RabbitMQ; the files folder and database file both live inside the
        // temporary folder.
        File.WriteAllText(settingsPath, JsonSerializer.Serialize(new
        {
            RabbitMQ = config,
            FilesRoot = Path.Combine(work, "files"),
            SqliteConnectionString = $"Data Source={Path.Combine(work, "backend.db")}"
        }));

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SecureConnect.Host.dll"));
        start.ArgumentList.Add(settingsPath);
        using var host = Process.Start(start)!;
        try
        {
            // The first output line is read before any client connects, so it doubles as the
            // readiness signal, and it is expected to name the configured queue.
            var firstLine = await host.StandardOutput.ReadLineAsync();
            Assert.Contains(config.QueueName, firstLine);
            Assert.True(Directory.Exists(Path.Combine(work, "files")));

            using (var health = await HealthServiceClient.CreateAsync(config))
                Assert.True((await health.PingAsync()).Success);
            using (var files = await FileServiceClient.CreateAsync(config))
                Assert.True((await files.ListDirectoryAsync("/")).Success);
            using (var database = await DatabaseServiceClient.CreateAsync(config))
                Assert.Equal(new[] { "one" }, (await database.ExecuteQueryAsync("SELECT 1 AS one")).Columns);

            Process.Start("kill", $"-TERM {host.Id}")!.WaitForExit();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            await host.WaitForExitAsync(timeout.Token);
            Assert.Equal(0, host.ExitCode);
            Assert.Equal("Stopped.", await host.StandardOutput.ReadLineAsync());
        }
        finally
        {
            // Reached when an assertion threw before the SIGTERM or the host ignored it, so no
            // process outlives the test or holds the folder being deleted.
            if (!host.HasExited)
                host.Kill();
            Directory.Delete(work, true);
        }
    }
}
