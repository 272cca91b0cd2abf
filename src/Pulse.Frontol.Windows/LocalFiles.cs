/*
 * Keeps the agent's local state in one machine-wide folder: a DPAPI-protected connection
 * configuration, a status JSON file and a rotating log. Loading and saving the configuration,
 * writing status and logging all call SafeDirectory first, directly or through Atomic. It refuses
 * the folder unless it exists, is not a reparse point and grants Allow rights only to a fixed set
 * of identities. Writes go through Atomic, which replaces a file by renaming a fully flushed
 * temporary copy.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Pulse.Frontol.Core;

namespace Pulse.Frontol.Windows;

public static class LocalFiles
{
    public const string ServiceName = "PulseFrontol";
    public static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "PulseFrontol");
    /// <summary>
    /// Load and Save must use the same entropy bytes, or Unprotect fails.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Pulse.Frontol.v1");
    public static string ConfigPath => Path.Combine(DirectoryPath, "connection.dpapi");
    public static string QueuePath => Path.Combine(DirectoryPath, "outbox.sqlite3");
    public static string StatusPath => Path.Combine(DirectoryPath, "status.json");

    public static AgentConfiguration? Load()
    {
        if (!File.Exists(ConfigPath))
            return null;
        // The folder check follows the existence test, so a missing configuration returns null
        // without checking permissions.
        SafeDirectory();
        try
        {
            var clear = ProtectedData.Unprotect(
                File.ReadAllBytes(ConfigPath),
                optionalEntropy: Entropy,
                scope: DataProtectionScope.LocalMachine);
            // The decrypted bytes are zeroed in the finally block whether parsing and validation
            // succeed or throw.
            try
            {
                var config = Wire.Parse<AgentConfiguration>(Encoding.UTF8.GetString(clear));
                config.Validate();
                return config;
            }
            finally { CryptographicOperations.ZeroMemory(clear); }
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException)
        {
            // Only decryption and JSON errors are mapped to this code; any other exception
            // propagates as it is.
            throw new AgentFault("configuration_unreadable");
        }
    }

    public static void Save(AgentConfiguration config)
    {
        // Validating before encrypting keeps an invalid configuration from being written.
        config.Validate();
        var clear = Encoding.UTF8.GetBytes(Wire.Serialize(config));
        try
        {
            Atomic(
                ConfigPath,
                ProtectedData.Protect(
                    clear,
                    optionalEntropy: Entropy,
                    scope: DataProtectionScope.LocalMachine));
        }
        finally { CryptographicOperations.ZeroMemory(clear); }
    }

    public static void Atomic(string path, byte[] bytes)
    {
        SafeDirectory();
        // A fresh GUID per call keeps concurrent writers apart, and the .tmp suffix is what
        // SafeDirectory skips.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                // Flush(true) forces the bytes to disk before the rename replaces the target.
                stream.Flush(true);
            }

            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // The temporary file still exists only if writing or moving failed.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    private static void SafeDirectory()
    {
        var directory = new DirectoryInfo(DirectoryPath);
        if (!directory.Exists || directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new AgentFault("installation_required");

        var acl = directory.GetAccessControl();
        var allowed = new HashSet<string>
        {
            "S-1-5-18",
            "S-1-5-32-544",
            new NTAccount("NT SERVICE", ServiceName).Translate(typeof(SecurityIdentifier)).Value,
        };
        // The folder must not inherit rules, and every Allow rule, inherited or explicit, must
        // name one of the allowed SIDs; Deny rules are not checked.
        if (!acl.AreAccessRulesProtected ||
            acl.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>()
                .Any(rule => rule.AccessControlType == AccessControlType.Allow &&
                    !allowed.Contains(rule.IdentityReference.Value)))
            throw new AgentFault("storage_permissions");

        foreach (var file in directory.EnumerateFiles())
        {
            // Temporary files from an Atomic call are skipped; every other file must not be a
            // reparse point and has its Allow rules checked the same way.
            if (file.Name.EndsWith(".tmp", StringComparison.Ordinal))
                continue;
            if (file.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new AgentFault("storage_permissions");
            var fileAcl = file.GetAccessControl();
            if (fileAcl.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>()
                .Any(rule => rule.AccessControlType == AccessControlType.Allow &&
                    !allowed.Contains(rule.IdentityReference.Value)))
                throw new AgentFault("storage_permissions");
        }
    }

    public static void Status(LocalStatus status) =>
        Atomic(StatusPath, Encoding.UTF8.GetBytes(Wire.Serialize(status)));

    public static void Log(string code)
    {
        // Anything other than 1 to 64 lowercase letters or underscores is replaced, so only fixed
        // codes reach the log.
        if (!Regex.IsMatch(code, "^[a-z_]{1,64}$"))
            code = "internal_error";   // Exception text and PII are never logged.
        SafeDirectory();
        var path = Path.Combine(DirectoryPath, "agent.log");
        // Past 4 MiB, .4 moves to .5, .3 to .4 and so on, the current log becomes .1, and .5 is
        // deleted, leaving at most four old logs.
        if (File.Exists(path) && new FileInfo(path).Length > 4 * 1024 * 1024)
        {
            for (var i = 4; i >= 1; i--)
            {
                if (File.Exists(path + "." + i)) File.Move(path + "." + i, path + "." + (i + 1), true);
            }

            File.Move(path, path + ".1", overwrite: true);
            if (File.Exists(path + ".5")) File.Delete(path + ".5");
        }

        // Each line holds a timestamp, a space and the code.
        File.AppendAllText(path, Wire.Timestamp(DateTimeOffset.UtcNow) + " " + code + Environment.NewLine);
    }
}
