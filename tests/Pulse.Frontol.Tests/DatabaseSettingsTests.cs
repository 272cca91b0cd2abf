/*
 * Checks how Frontol database settings are found, parsed, compared and validated. FrontolIni.Read
 * turns INI sections into candidates, and DatabaseSettings.ParseAddress turns a candidate into
 * settings. Those settings must survive the saved {Host}/{Port}:{Database} form unchanged.
 * Validate must reject each broken variant with the configuration_parameters code.
 */
using Pulse.Frontol.Core;

namespace Pulse.Frontol.Tests;

public class DatabaseSettingsTests
{
    [Fact]
    public void IniDatabasesBecomeCandidatesThatParseToValidSettings()
    {
        // Each call makes a new temporary directory, so this file cannot collide with another
        // test's.
        var ini = Stands.TemporaryPath("Frontol.ini");
        File.WriteAllText(ini, """
            [Database]
            ; the shop's server
            Path=192.168.0.10/3051:D:\ATOL\DB\MAIN.GDB
            User=SYSDBA
            [Local]
            Base=C:\ATOL\Frontol6\DB\main.fdb
            Copy=C:\ATOL\Frontol6\DB\main.fdb
            Log=C:\ATOL\Frontol6\frontol.log
            """);
        // Only the [Database] and [Local] sections give candidates. Path is split at its last
        // backslash into address and file name. The local Base path gets localhost/3050 and an
        // empty user, and Copy and Log add nothing.
        var candidates = FrontolIni.Read(ini);
        Assert.Equal([new(@"192.168.0.10/3051:D:\ATOL\DB", "MAIN.GDB", "SYSDBA"), new(@"localhost/3050:C:\ATOL\Frontol6\DB", "main.fdb", "")], candidates);

        // Host and port 3051 come from the part before the colon, and the database path is the
        // address path joined with the file name.
        var settings = DatabaseSettings.ParseAddress(candidates[0].Address, candidates[0].DatabaseFile, candidates[0].User, "masterkey");
        settings.Validate();
        Assert.Equal(new DatabaseSettings("192.168.0.10", 3051, @"D:\ATOL\DB\MAIN.GDB", "SYSDBA", "masterkey"), settings);

        // An INI with neither section yields an empty list rather than a fault.
        File.WriteAllText(ini, "[Options]\nLanguage=ru\n");
        Assert.Empty(FrontolIni.Read(ini));
    }

    [Fact]
    public void SavedConnectionParsesBackToTheSameSettingsAndIdentity()
    {
        // A bare directory with no host part defaults to localhost and port 3050. ParseAddress
        // takes no charset, so Charset is set afterwards.
        var entered = DatabaseSettings.ParseAddress(@"C:\ATOL\DB", "MAIN.GDB", "SYSDBA", "masterkey") with { Charset = "WIN1251" };
        Assert.Equal(("localhost", 3050, @"C:\ATOL\DB\MAIN.GDB"), (entered.Host, entered.Port, entered.Database));
        // The window writes a saved connection back as {Host}/{Port}:{Database} and the file name of Database (an alias itself) into the file field.
        foreach (var saved in new[] { entered, DatabaseSettings.ParseAddress(@"shop/3050:D:\ATOL\DB", "FRONTOL.FDB", "SYSDBA", "masterkey"), DatabaseSettings.ParseAddress("shop", "frontol", "SYSDBA", "masterkey") })
        {
            // The text after the last slash or backslash is taken as the file name. For the alias
            // frontol, LastIndexOfAny gives -1, so the slice starts at 0 and keeps the whole
            // value.
            var reopened = DatabaseSettings.ParseAddress($"{saved.Host}/{saved.Port}:{saved.Database}", saved.Database[(saved.Database.LastIndexOfAny(['\\', '/']) + 1)..], "SYSDBA", "masterkey") with { Charset = saved.Charset };
            Assert.Equal(saved, reopened);
            Assert.Equal(saved.LocationIdentity(), reopened.LocationIdentity());
        }
        // LocationIdentity ignores letter case in host and database, and ignores user, password
        // and charset, while port and database directory still change it.
        Assert.Equal(entered.LocationIdentity(), (entered with { Host = "LOCALHOST", Database = @"c:\atol\db\main.gdb", User = "OTHER", Password = "x", Charset = "UTF8" }).LocationIdentity());
        Assert.NotEqual(entered.LocationIdentity(), (entered with { Port = 3051 }).LocationIdentity());
        Assert.NotEqual(entered.LocationIdentity(), (entered with { Database = @"C:\ATOL\DB2\MAIN.GDB" }).LocationIdentity());
    }

    [Fact]
    public void ValidateRefusesSettingsThatCannotConnect()
    {
        // A host/port address with no path still yields settings that validate.
        var good = DatabaseSettings.ParseAddress("server/3050", "FRONTOL", "SYSDBA", "masterkey");
        good.Validate();
        // Each variant breaks one rule: an empty or blank host, database, user or password, port 0
        // or 65536, charset KOI8R, or a port part that is not a number. The last case shows
        // ParseAddress does not throw and leaves the refusal to Validate.
        foreach (var bad in new[]
        {
            good with { Host = "" }, good with { Database = " " }, good with { User = "" }, good with { Password = "" },
            good with { Port = 0 }, good with { Port = 65536 }, good with { Charset = "KOI8R" },
            DatabaseSettings.ParseAddress("server/port:C:\\DB", "MAIN.GDB", "SYSDBA", "masterkey"),
        })
            Assert.Equal("configuration_parameters", Assert.Throws<AgentFault>(bad.Validate).Code);
    }
}
