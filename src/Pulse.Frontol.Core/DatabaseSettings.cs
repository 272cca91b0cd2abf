using System.Globalization;
using System.Text.RegularExpressions;

namespace Pulse.Frontol.Core;

public record DatabaseSettings(string Host, int Port, string Database, string User, string Password, string Charset = "UTF8")
{
    public void Validate()
    {
        // Port must be 1–65535 and the charset must be exactly "UTF8" or "WIN1251"; nothing else
        // is accepted.
        if (string.IsNullOrWhiteSpace(Host) || string.IsNullOrWhiteSpace(Database) ||
            string.IsNullOrEmpty(User) || string.IsNullOrEmpty(Password) ||
            Port is < 1 or > 65535 || Charset is not ("UTF8" or "WIN1251"))
            throw new AgentFault("configuration_parameters");
    }

    // The window's "Сервер и каталог базы" in Firebird's form host[/port][:directory] and its "Имя файла / алиас".
    public static DatabaseSettings ParseAddress(string address, string database, string user, string password)
    {
        var (host, port, directory) = Split(address.Trim());
        var file = database.Trim();
        // Example: directory "C:\Data" with file "shop.fdb" gives "C:\Data\shop.fdb". A directory
        // that already ends in the file name is used as it is. A backslash anywhere in the
        // directory selects '\' as the separator.
        var path = directory.Length == 0 ? file
            : directory.Equals(file, StringComparison.OrdinalIgnoreCase) ||
              directory.EndsWith('\\' + file, StringComparison.OrdinalIgnoreCase) ||
              directory.EndsWith('/' + file, StringComparison.OrdinalIgnoreCase) ? directory
            : directory.TrimEnd('\\', '/') + (directory.Contains('\\') ? '\\' : '/') + file;
        return new DatabaseSettings(host, port, path, user.Trim(), password);
    }

    internal static (string Host, int Port, string Path) Split(string address)
    {
        // An address that starts with a slash or a drive letter is a local path: host "localhost",
        // port 3050.
        if (Regex.IsMatch(address, @"^([A-Za-z]:)?[\\/]")) return ("localhost", 3050, address);
        var colon = address.IndexOf(':');
        var server = colon < 0 ? address : address[..colon];
        var slash = server.IndexOf('/');
        // A port part that is not plain digits, or that overflows, becomes 0, which Validate
        // rejects.
        var port = slash < 0 ? 3050 : int.TryParse(server[(slash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : 0;
        return (slash < 0 ? server : server[..slash], port, colon < 0 ? "" : address[(colon + 1)..]);
    }

    public string LocationIdentity() =>
        Wire.Hash($"frontol-location-v1|{Host.ToUpperInvariant()}|{Port}|{Database.ToUpperInvariant()}");
}

public record ConnectionCandidate(string Address, string DatabaseFile, string User);

public static class FrontolIni
{
    /// <summary>
    /// Every .gdb/.fdb value in a section becomes a candidate with that section's "User", wherever
    /// the key appears in the section. Address and file pairs repeated in later sections are
    /// ignored, case-insensitively.
    /// </summary>
    public static ConnectionCandidate[] Read(string path)
    {
        var candidates = new List<ConnectionCandidate>();
        var section = new List<(string Address, string File)>();
        var user = "";
        void Close()
        {
            foreach (var (address, file) in section)
                if (!candidates.Any(c => c.Address.Equals(address, StringComparison.OrdinalIgnoreCase) && c.DatabaseFile.Equals(file, StringComparison.OrdinalIgnoreCase)))
                    candidates.Add(new ConnectionCandidate(address, file, user));
            section.Clear();
            user = "";
        }
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.StartsWith('[')) { Close(); continue; }
            var equals = line.IndexOf('=');
            if (line.StartsWith(';') || equals < 1) continue;
            var key = line[..equals].Trim();
            var value = line[(equals + 1)..].Trim().Trim('"');
            if (key.Equals("User", StringComparison.OrdinalIgnoreCase)) user = value;
            else if (Regex.IsMatch(value, @"\.(gdb|fdb)$", RegexOptions.IgnoreCase))
            {
                // A value without a colon is treated as local. Example: "main.fdb" gives address
                // "localhost/3050" and file "main.fdb"; "srv:D:\db\shop.fdb" gives
                // "srv/3050:D:\db" and "shop.fdb".
                var (host, port, location) = DatabaseSettings.Split(value.Contains(':') ? value : "localhost:" + value);
                var separator = location.LastIndexOfAny(['\\', '/']);
                section.Add((separator < 0 ? $"{host}/{port}" : $"{host}/{port}:{location[..separator]}", location[(separator + 1)..]));
            }
        }
        Close();
        return candidates.ToArray();
    }
}
