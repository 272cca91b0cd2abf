using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pulse.Frontol.Core;

public record AgentConfiguration(
    Uri Server,
    DatabaseSettings Database,
    Register[] Registers,
    Binding? Binding = null,
    Activation? PendingActivation = null,
    Rotation? PendingRotation = null,
    int PollSeconds = 120,
    bool Paused = false,
    bool PilotMode = false,
    string? ConnectionCulture = null,
    Guid? LocalIdentityNamespace = null)
{
    /// <summary>
    /// Only these two literal hosts count as local; other loopback forms such as "::1" report the
    /// physical identity unchanged.
    /// </summary>
    private bool UsesLocalIdentity =>
        string.Equals(Database.Host, "localhost", StringComparison.OrdinalIgnoreCase) ||
        Database.Host == "127.0.0.1";

    public AgentConfiguration PrepareIdentity(Func<Guid>? identityFactory = null)
    {
        if (!UsesLocalIdentity || LocalIdentityNamespace is not null) return this;
        // An already bound local configuration gets Guid.Empty, which ActivationDatabaseIdentity
        // treats as "keep the physical identity".
        if (Binding is not null) return this with { LocalIdentityNamespace = Guid.Empty };
        // A pending activation without a namespace is left alone so it keeps the identity it was
        // started with.
        if (PendingActivation is not null) return this;
        return this with
        {
            LocalIdentityNamespace = NewLocalIdentity(identityFactory)
        };
    }

    public string ActivationDatabaseIdentity()
    {
        var physical = Database.LocationIdentity();
        if (!UsesLocalIdentity || LocalIdentityNamespace == Guid.Empty) return physical;
        if (LocalIdentityNamespace is { } identityNamespace)
            return Wire.Hash($"frontol-local-location-v2|{identityNamespace:D}|{physical}");
        if (Binding is not null || PendingActivation?.DatabaseIdentity == physical)
            return physical;
        throw new AgentFault("identity_not_prepared");
    }

    // When the server reports the source as already registered, a pending local
    // activation without a namespace moves once to a fresh namespace of its own.
    public AgentConfiguration? TryUpgradeUnresolvedLocalIdentityAfterConflict(
        string errorCode,
        Func<Guid>? identityFactory = null)
    {
        if (errorCode != "source_already_registered") return null;
        if (!UsesLocalIdentity) return null;
        if (Binding is not null) return null;
        var physical = Database.LocationIdentity();
        // Only an activation started with the raw physical identity qualifies; clearing
        // PendingActivation means the next activation uses the hashed identity.
        if (LocalIdentityNamespace is not null ||
            PendingActivation?.DatabaseIdentity != physical)
            return null;

        return this with
        {
            LocalIdentityNamespace = NewLocalIdentity(identityFactory),
            PendingActivation = null
        };
    }

    private static Guid NewLocalIdentity(Func<Guid>? identityFactory)
    {
        var value = identityFactory?.Invoke() ?? Guid.NewGuid();
        // Guid.Empty is reserved as the physical-identity marker, so a factory returning it is
        // rejected.
        if (value == Guid.Empty) throw new AgentFault("configuration_parameters");
        return value;
    }

    public void Validate()
    {
        Database.Validate();
        using var __ = new ApiClient(Server);
        if (ConnectionCulture is not null)
        {
            try
            {
                // An empty name or one longer than 64 characters is reported with the same fault
                // as an unknown culture.
                if (ConnectionCulture.Length is < 1 or > 64)
                    throw new System.Globalization.CultureNotFoundException();
                _ = System.Globalization.CultureInfo.GetCultureInfo(ConnectionCulture);
            }
            catch (System.Globalization.CultureNotFoundException)
            {
                throw new AgentFault("configuration_parameters");
            }
        }
        // For example, PollSeconds 90 fails; an ExternalId of "0" or "007" fails the pattern,
        // while 1 to 18 digits with no leading zero pass; duplicate IDs are compared ordinally.
        if (PollSeconds is not (60 or 120 or 300) ||
            Registers.Length is < 1 or > 64 ||
            Registers.Select(r => r.ExternalId).Distinct(StringComparer.Ordinal).Count() != Registers.Length ||
            Registers.Any(r => !System.Text.RegularExpressions.Regex.IsMatch(
                r.ExternalId, "^[1-9][0-9]{0,17}$") ||
                string.IsNullOrWhiteSpace(r.Name) || r.Name.Length > 120))
            throw new AgentFault("configuration_parameters");
        if (Binding is not null)
        {
            if (Binding.SourceId == Guid.Empty || Binding.InstallationId == Guid.Empty ||
                Binding.WriteEpoch < 1 ||
                !System.Text.RegularExpressions.Regex.IsMatch(
                    Binding.AccessToken, "^[0-9a-f]{64}$"))
                throw new AgentFault("invalid_binding");
        }
    }

    /// <summary>
    /// Sets the current culture to the configured connection culture.
    /// Null leaves the current culture unchanged.
    /// </summary>
    public void ApplyConnectionCulture()
    {
        if (ConnectionCulture is not null)
            System.Globalization.CultureInfo.CurrentCulture =
                System.Globalization.CultureInfo.GetCultureInfo(ConnectionCulture);
    }
}
