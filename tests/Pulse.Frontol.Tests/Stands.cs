/*
 * Shared helpers for the tests. Settings come from environment variables, and codes and held
 * source state come over HTTP from the configured server. Connect runs identity preparation,
 * activation, status and scope in that order to return a bound AgentConfiguration.
 */
using System.Text.Json;
using Pulse.Frontol.Core;

namespace Pulse.Frontol.Tests;

// The stand-ins' settings, as `eval "$(bash stubs/start.sh)"` exports them, and the window's connect flow.
static class Stands
{
    /// <summary>
    /// A missing variable fails at once, with the setup command in the message.
    /// </summary>
    static string Setting(string name) =>
        Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set: run eval \"$(bash stubs/start.sh)\" first");

    public static Uri Server => new(Setting("PULSE_SERVER"));
    public static string Timezone => Setting("FRONTOL_TIMEZONE");
    /// <summary>
    /// The port variable's name is a parameter, so the same host, path and credentials can be
    /// pointed at another server.
    /// </summary>
    public static DatabaseSettings Database(string port = "FRONTOL_DB_PORT") =>
        new(Setting("FRONTOL_DB_HOST"), int.Parse(Setting(port)), Setting("FRONTOL_DB_PATH"), Setting("FRONTOL_DB_USER"), Setting("FRONTOL_DB_PASSWORD"));
    public static readonly Register[] Registers = [new("1", "Касса 1"), new("2", "Касса 2")];

    /// <summary>
    /// One client serves all helpers, and relative paths resolve against Server.
    /// </summary>
    static readonly HttpClient Max = new() { BaseAddress = Server };

    /// <summary>
    /// Posts with no body and reads the code property from the JSON reply.
    /// </summary>
    public static async Task<string> Code() =>
        JsonDocument.Parse(await (await Max.PostAsync("max/codes", null)).Content.ReadAsStringAsync()).RootElement.GetProperty("code").GetString()!;

    // What the Pulse stand-in holds for a source: receipts, baselines, the last heartbeat and the ack counts.
    public static async Task<JsonElement> Held(Guid sourceId) => JsonDocument.Parse(await Max.GetStringAsync($"max/sources/{sourceId}")).RootElement;

    // As SetupForm.Connect: a prepared identity, activation with a code from MAX, then the scope of the selected registers.
    public static async Task<AgentConfiguration> Connect(ApiClient api, Register[]? registers = null)
    {
        registers ??= Registers;
        // PrepareIdentity must run first, because activation sends ActivationDatabaseIdentity.
        var config = new AgentConfiguration(Server, Database(), registers, PilotMode: true).PrepareIdentity();
        var binding = await api.Activate(new Activation(1, await Code(), Wire.Nonce(), config.ActivationDatabaseIdentity(), "6.28 compatible schema", "0.3.2"), default);
        var remote = await api.Status(binding.AccessToken);
        // The scope version is one past the version the server reports for its current scope.
        await api.Scope(new Scope(1, binding.InstallationId, binding.SourceId, binding.WriteEpoch, remote.ScopeVersion + 1, true, "1", registers), binding.AccessToken);
        return config with { Binding = binding };
    }

    /// <summary>
    /// The receipt completed an hour ago, and its single item and payment both equal the total, so
    /// Normalize's total checks pass.
    /// </summary>
    public static Receipt Sale(string total = "10.00", DateTimeOffset? observed = null) =>
        new(Guid.NewGuid(), "1", 1, "", "sale", "closed", DateTimeOffset.UtcNow.AddHours(-1), null, observed ?? DateTimeOffset.UtcNow, "7", "RUB", total, "complete",
            [new Item("1", "101", "Хлеб белый", "1", "шт", total)], "complete", [new Payment("payment:1", "1", "Наличные", total)]);

    /// <summary>
    /// Each call creates a new pulse-frontol- directory, so equal names never share a file.
    /// </summary>
    public static string TemporaryPath(string name) => Path.Combine(Directory.CreateTempSubdirectory("pulse-frontol-").FullName, name);
}
