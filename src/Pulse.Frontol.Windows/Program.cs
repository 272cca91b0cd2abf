/*
 * Runs either as the Windows service hosting AgentWorker or, for other arguments, as the
 * interactive setup form. AgentWorker loops until the service stops. Each pass reloads the
 * configuration, runs one AgentEngine cycle when the agent is bound and writes the result as local
 * status. On failure it maps the exception to a short code, logs it, marks the status as needing
 * attention, tries to report the code in a heartbeat and waits with exponential backoff.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Pulse.Frontol.Core;
using Pulse.Frontol.Firebird;

namespace Pulse.Frontol.Windows;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Runs before either mode, so both the service and the setup form start with the Firebird
        // runtime initialised.
        FirebirdRuntime.Initialize();
        // Only the single argument --service selects service mode; no arguments or any others open
        // the setup form.
        if (args.SequenceEqual(["--service"]))
        {
            var builder = Host.CreateApplicationBuilder();
            builder.Services.AddWindowsService(options => options.ServiceName = LocalFiles.ServiceName);
            // With no logging providers the host writes nothing; the agent's log is
            // LocalFiles.Log.
            builder.Logging.ClearProviders();
            builder.Services.AddHostedService<AgentWorker>();
            builder.Build().Run();
            return;
        }
        ApplicationConfiguration.Initialize();
        // Unhandled UI-thread exceptions show a fixed code, not exception text.
        Application.ThreadException += (_, _) => MessageBox.Show("Не удалось завершить действие. Откройте мастер заново. Код: internal_error", "Пульс — Frontol");
        Application.Run(new SetupForm());
    }
}

public sealed class AgentWorker : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var failures = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            // Default wait when the agent is unbound; a bound configuration replaces it with its
            // poll interval.
            var delay = 120;
            string result;
            try
            {
                // Reloaded every pass, so a configuration saved by the setup form takes effect
                // next cycle without a service restart.
                var config = LocalFiles.Load();
                if (config?.Binding is not null)
                {
                    config.ApplyConnectionCulture();
                    delay = config.PollSeconds;
                    using var api = new ApiClient(config.Server);
                    using var queue = new Outbox(LocalFiles.QueuePath, 262_144_000);
                    var reader = new FrontolReader(config.Database, config.PilotMode, true);
                    LocalFiles.Status(await new AgentEngine(api, queue, reader).Cycle(config, stoppingToken));
                    failures = 0;
                }
                else
                    LocalFiles.Status(new LocalStatus("pairing_required", DateTimeOffset.UtcNow, null, null, 0, 0, 0, null, 0, Environment.WorkingSet, 0, false));
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception exception)
            {
                // The cap of 6 bounds the backoff: 30·2^6 = 1920 seconds plus jitter is the
                // longest computed delay, below the 3600 limit.
                failures = Math.Min(failures + 1, 6);
                result = exception switch
                {
                    AgentFault f => f.Code,
                    ApiFault f => f.Code,
                    HttpRequestException or TaskCanceledException => "https_unavailable",
                    FirebirdSql.Data.FirebirdClient.FbException => "database_unavailable",
                    _ => "collection_failed",
                };
                LocalStatus? previous = null;
                try
                {
                    LocalFiles.Log(result);
                    try { if (File.Exists(LocalFiles.StatusPath)) previous = Wire.Parse<LocalStatus>(File.ReadAllText(LocalFiles.StatusPath)); }
                    catch (Exception statusException) when (statusException is IOException or JsonException or AgentFault) { }
                    // Earlier figures from the last status are kept, but the queue state is marked
                    // as not known.
                    LocalFiles.Status(previous is { } p
                        ? p with { State = "attention_required", LastSeen = DateTimeOffset.UtcNow, ErrorCode = result, QueueStateKnown = false }
                        : new LocalStatus("attention_required", DateTimeOffset.UtcNow, null, null, 0, 0, 0, result, 0, Environment.WorkingSet, 0, false));
                }
                catch (Exception) { /* The same storage fault that failed the cycle; the next cycle tries again. */ }
                try
                {
                    var config = LocalFiles.Load();
                    // No heartbeat is sent for consent_required or when the agent is unbound.
                    if (result != "consent_required" && config?.Binding is { } binding)
                    {
                        using var reportingApi = new ApiClient(config.Server);
                        // Only these codes are reported as they stand; any other, such as storage
                        // or pairing codes, is sent as collection_failed.
                        var reportedCode = result is "database_unavailable" or "unsupported_schema"
                            or "outbox_limit" or "identity_mismatch" or "https_unavailable"
                            ? result : "collection_failed";
                        await reportingApi.Heartbeat(
                            new Heartbeat(1, binding.InstallationId, binding.SourceId,
                                binding.WriteEpoch, previous?.LastSuccessfulCollectionAt,
                                previous?.PendingBatches ?? 0, false, null, reportedCode),
                            binding.AccessToken,
                            stoppingToken);
                    }
                }
                catch (Exception) { /* The local durable error above remains authoritative. */ }
                // Honour the server's Retry-After (capped).
                delay = Math.Min(3600, 30 * (1 << failures)) + Random.Shared.Next(0, 30);
                // Example: after three failures in a row the delay is 30·8 = 240 s plus 0–29 s of
                // jitter; a Retry-After of 600 s, first clamped to 1–3600 s, raises it to 600.
                if (exception is ApiFault api && api.RetryAfter is { } retryAfter)
                    delay = Math.Max(delay, (int)Math.Clamp(retryAfter.TotalSeconds, 1, 3600));
            }
            // Stopping the service cancels the wait and ends the loop at once.
            try { await Task.Delay(TimeSpan.FromSeconds(delay), stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
        }
    }
}
