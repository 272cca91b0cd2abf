/*
 * Finds Frontol connection candidates on this machine. It gathers install folders from uninstall
 * registry entries in both registry views, from fixed ATOL\Frontol6 folders and from running
 * Frontol processes found through WMI, which can also supply an /INIFILE path. Each folder is
 * widened to its BIN parent and BIN child, known .ini names are looked up in every folder, and
 * each distinct file is parsed in sorted order, with unreadable ones skipped.
 */
using Microsoft.Win32;
using Pulse.Frontol.Core;

namespace Pulse.Frontol.Windows;

public static class Discovery
{
    public static ConnectionCandidate[] Candidates()
    {
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var configurationFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Both views are read because 32-bit and 64-bit installers register under separate
        // uninstall trees; a missing key yields no subkeys instead of an error.
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
        using (var uninstall = machine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
        {
            foreach (var name in uninstall?.GetSubKeyNames() ?? [])
            using (var product = uninstall!.OpenSubKey(name))
                if ((product?.GetValue("DisplayName") as string)?.Contains("Frontol", StringComparison.OrdinalIgnoreCase) == true)
                    AddRoot(product.GetValue("InstallLocation") as string);
        }
        foreach (var folder in new[]
        {
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonApplicationData,
        })
            AddRoot(Path.Combine(Environment.GetFolderPath(folder), "ATOL", "Frontol6"));

        try
        {
            const string query = "SELECT ExecutablePath,CommandLine FROM Win32_Process WHERE Name='Frontol.exe' OR Name='FrontolAdmin.exe' OR Name='FrontolService.exe'";
            using var searcher = new System.Management.ManagementObjectSearcher(query);
            using var processes = searcher.Get();
            foreach (System.Management.ManagementObject process in processes)
            using (process)
            {
                if (process["ExecutablePath"] is string executable)
                    AddRoot(Path.GetDirectoryName(executable));
                if (process["CommandLine"] is string command)
                {
                    // Matches /INIFILE= at the start or after whitespace, either quoted (group 1,
                    // spaces allowed) or bare up to the next whitespace (group 2); /IniFile="D:\My
                    // Shop\a.ini" yields D:\My Shop\a.ini.
                    var match = System.Text.RegularExpressions.Regex.Match(
                        command,
                        "(?:^|\\s)/INIFILE=(?:\"([^\"]+)\"|([^\\s]+))",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (match.Success)
                    {
                        var candidate = match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
                        // Only existing absolute files are kept, and paths starting with two
                        // backslashes are dropped.
                        if (Path.IsPathFullyQualified(candidate) && File.Exists(candidate) && !candidate.StartsWith(@"\\", StringComparison.Ordinal))
                            configurationFiles.Add(candidate);
                    }
                }
            }
        }
        catch (System.Management.ManagementException) { }

        // ToArray snapshots the set because AddRoot adds to it inside the loop;
        // C:\ATOL\Frontol6\BIN adds C:\ATOL\Frontol6 here.
        foreach (var root in roots.ToArray())
            if (Path.GetFileName(root).Equals("BIN", StringComparison.OrdinalIgnoreCase))
                AddRoot(Path.GetDirectoryName(root));
        foreach (var root in roots.ToArray())
            AddRoot(Path.Combine(root, "BIN"));

        foreach (var root in roots)
            foreach (var fileName in new[] { "Frontol.ini", "FrontolAdmin.ini", "FrontolService.ini" })
                if (File.Exists(Path.Combine(root, fileName)))
                    configurationFiles.Add(Path.Combine(root, fileName));

        var candidates = new List<ConnectionCandidate>();
        // Sorting keeps the result order stable between runs.
        foreach (var file in configurationFiles.Order())
            try { candidates.AddRange(FrontolIni.Read(file)); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or AgentFault) { }
        return candidates.ToArray();

        void AddRoot(string? value)
        {
            // Rejects null, relative paths, roots beginning with a backslash, and folders that do
            // not exist.
            if (value is null || !Path.IsPathFullyQualified(value))
                return;
            if (Path.GetPathRoot(value)?.StartsWith("\\", StringComparison.Ordinal) != true && Directory.Exists(value))
                roots.Add(value);
        }
    }
}
