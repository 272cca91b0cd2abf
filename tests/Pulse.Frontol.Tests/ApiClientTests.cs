using Pulse.Frontol.Core;

namespace Pulse.Frontol.Tests;

public class ApiClientTests
{
    static async Task<string> Refused(Func<Task> call) => (await Assert.ThrowsAsync<ApiFault>(call)).Code;

    [Fact]
    public async Task ConnectScopesTheSelectedRegisters()
    {
        using var api = new ApiClient(Stands.Server);
        var config = await Stands.Connect(api);
        var status = await api.Status(config.Binding!.AccessToken);
        Assert.Equal((1, "paired", Stands.Timezone), (status.ScopeVersion, status.Status, config.Binding.Timezone));
        Assert.Equal(Stands.Registers, status.Registers.Select(r => new Register(r.ExternalId, r.Name)));
        // The service reads the configuration the window saved (LocalFiles: Wire JSON under DPAPI).
        var loaded = Wire.Parse<AgentConfiguration>(Wire.Serialize(config));
        loaded.Validate();
        Assert.Equal((config.Database, config.Binding, config.LocalIdentityNamespace), (loaded.Database, loaded.Binding, loaded.LocalIdentityNamespace));
    }

    [Fact]
    public async Task UploadOfAnOutboxBatchIsAcknowledgedAndAgainCountsAsDuplicate()
    {
        using var api = new ApiClient(Stands.Server);
        var binding = (await Stands.Connect(api)).Binding!;
        using var outbox = new Outbox(Stands.TemporaryPath("outbox.sqlite3"));
        outbox.Enqueue(binding, await api.Status(binding.AccessToken), [Stands.Sale()], [], "incremental", DateTimeOffset.UtcNow);
        var batch = outbox.First()!;
        var ack = await api.Upload(batch.Json, binding.AccessToken, default);
        Assert.Equal(new Ack(1, batch.Id, 1, 0, 0), ack);
        outbox.Acknowledge(batch, ack, DateTimeOffset.UtcNow);
        Assert.Equal(new Ack(1, batch.Id, 0, 1, 0), await api.Upload(batch.Json, binding.AccessToken, default));
    }

    [Fact]
    public async Task RotateReplacesTheToken()
    {
        using var api = new ApiClient(Stands.Server);
        var binding = (await Stands.Connect(api)).Binding!;
        var rotation = new Rotation(1, binding.InstallationId, binding.SourceId, binding.WriteEpoch, Guid.NewGuid(), Wire.Nonce());
        var rotated = await api.Rotate(rotation, binding.AccessToken, default);
        Assert.Equal(rotated, await api.Rotate(rotation, binding.AccessToken, default));
        Assert.Equal("token_revoked", await Refused(() => api.Status(binding.AccessToken)));
        Assert.Equal(binding.SourceId, (await api.Status(rotated.AccessToken)).SourceId);
    }

    [Fact]
    public async Task DisconnectRevokesTheToken()
    {
        using var api = new ApiClient(Stands.Server);
        var binding = (await Stands.Connect(api)).Binding!;
        await api.Disconnect(new Owned(1, binding.InstallationId, binding.SourceId, binding.WriteEpoch), binding.AccessToken);
        var fault = await Assert.ThrowsAsync<ApiFault>(() => api.Status(binding.AccessToken));
        Assert.Equal(("token_revoked", 401), (fault.Code, fault.Status));
        // A refusal whose body is no JSON, as a gateway's page or an empty answer, keeps its status.
        using var elsewhere = new ApiClient(new Uri(Stands.Server, "elsewhere/"));
        fault = await Assert.ThrowsAsync<ApiFault>(() => elsewhere.Status(binding.AccessToken));
        Assert.Equal(("invalid_response", 404), (fault.Code, fault.Status));
    }

    [Fact]
    public async Task ACodeServesOneActivationOnly()
    {
        using var api = new ApiClient(Stands.Server);
        var activation = new Activation(1, await Stands.Code(), Wire.Nonce(), Wire.Nonce(), "6.28 compatible schema", "0.3.2");
        var binding = await api.Activate(activation, default);
        Assert.Equal(binding, await api.Activate(activation, default));
        Assert.Equal("code_consumed", await Refused(() => api.Activate(activation with { ClientNonce = Wire.Nonce() }, default)));
        Assert.Equal("invalid_code", await Refused(() => api.Activate(activation with { Code = "AAAAAAAAAAAA" }, default)));
    }

    [Fact]
    public async Task RegisteredLocalDatabaseActivatesOnceUnderItsOwnIdentity()
    {
        using var api = new ApiClient(Stands.Server);
        var database = new DatabaseSettings("localhost", 3050, $@"C:\ATOL\{Guid.NewGuid()}\MAIN.GDB", "SYSDBA", "masterkey");
        var physical = database.LocationIdentity();
        await api.Activate(new Activation(1, await Stands.Code(), Wire.Nonce(), physical, "6.28 compatible schema", "0.3.2"), default);
        // A pending activation saved under the physical identity, as before local identities.
        var pending = new AgentConfiguration(Stands.Server, database, Stands.Registers,
            PendingActivation: new Activation(1, await Stands.Code(), Wire.Nonce(), physical, "6.28 compatible schema", "0.3.2"));
        Assert.Equal(physical, pending.ActivationDatabaseIdentity());
        var code = await Refused(() => api.Activate(pending.PendingActivation!, default));
        Assert.Equal("source_already_registered", code);
        var upgraded = pending.TryUpgradeUnresolvedLocalIdentityAfterConflict(code)!;
        var binding = await api.Activate(pending.PendingActivation! with { ClientNonce = Wire.Nonce(), DatabaseIdentity = upgraded.ActivationDatabaseIdentity() }, default);
        Assert.Equal("paired", binding.Status);
    }

    [Fact]
    public void OnlyPlainHttpsAddressesAreAccepted()
    {
        foreach (var server in new[] { "http://localhost:5443/", "https://user:secret@localhost/", "https://localhost/?a=1", "https://localhost/#a" })
            Assert.Equal("endpoint_not_secure", Assert.Throws<AgentFault>(() => new ApiClient(new Uri(server))).Code);
        var config = new AgentConfiguration(new Uri("http://localhost/"), new DatabaseSettings("localhost", 3050, "MAIN.GDB", "SYSDBA", "masterkey"), Stands.Registers);
        Assert.Equal("endpoint_not_secure", Assert.Throws<AgentFault>(config.Validate).Code);
    }

    [Fact]
    public void LocalDatabasesGetTheirOwnActivationIdentity()
    {
        var local = new AgentConfiguration(Stands.Server, new DatabaseSettings("127.0.0.1", 3050, "MAIN.GDB", "SYSDBA", "masterkey"), Stands.Registers);
        var physical = local.Database.LocationIdentity();
        var remote = local with { Database = local.Database with { Host = "server" } };
        Assert.Same(remote, remote.PrepareIdentity());
        Assert.Equal(remote.Database.LocationIdentity(), remote.ActivationDatabaseIdentity());
        Assert.Equal("identity_not_prepared", Assert.Throws<AgentFault>(() => local.ActivationDatabaseIdentity()).Code);

        var space = Guid.NewGuid();
        var prepared = local.PrepareIdentity(() => space);
        Assert.Equal(space, prepared.LocalIdentityNamespace);
        Assert.Same(prepared, prepared.PrepareIdentity());
        Assert.NotEqual(physical, prepared.ActivationDatabaseIdentity());
        Assert.Equal("configuration_parameters", Assert.Throws<AgentFault>(() => local.PrepareIdentity(() => Guid.Empty)).Code);

        var bound = (local with { Binding = new Binding(1, Guid.NewGuid(), Guid.NewGuid(), 1, 1, Wire.Nonce(), "Europe/Moscow", "paired") }).PrepareIdentity();
        Assert.Equal((Guid.Empty, physical), (bound.LocalIdentityNamespace, bound.ActivationDatabaseIdentity()));

        var pending = local with { PendingActivation = new Activation(1, "AAAAAAAAAAAA", Wire.Nonce(), physical, "6.28 compatible schema", "0.3.2") };
        Assert.Same(pending, pending.PrepareIdentity());
        Assert.Null(pending.TryUpgradeUnresolvedLocalIdentityAfterConflict("code_consumed"));
        Assert.Null(prepared.TryUpgradeUnresolvedLocalIdentityAfterConflict("source_already_registered"));
        Assert.Null((pending with { Database = remote.Database }).TryUpgradeUnresolvedLocalIdentityAfterConflict("source_already_registered"));
        var upgraded = pending.TryUpgradeUnresolvedLocalIdentityAfterConflict("source_already_registered", () => space)!;
        Assert.Equal((space, null), (upgraded.LocalIdentityNamespace, upgraded.PendingActivation));
    }
}
