/*
 * Builds unpooled Firebird connections from validated DatabaseSettings, first registering the
 * code-page encoding provider so that legacy charsets named in the settings can be encoded. The
 * connection is returned unopened.
 */
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using Pulse.Frontol.Core;

namespace Pulse.Frontol.Firebird;

public static class FirebirdRuntime
{
    public static void Initialize() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static FbConnection CreateConnection(DatabaseSettings settings)
    {
        // Registration runs on every call, so callers need not call Initialize themselves before
        // connecting.
        Initialize();
        settings.Validate();
        var builder = new FbConnectionStringBuilder
        {
            DataSource = settings.Host,
            Port = settings.Port,
            Database = settings.Database,
            UserID = settings.User,
            Password = settings.Password,
            Charset = settings.Charset,
            Dialect = 3,
            ServerType = FbServerType.Default,
            Pooling = false,
            ConnectionTimeout = 10,
            NoDatabaseTriggers = true,
            NoGarbageCollect = true
        };
        return new FbConnection(builder.ToString());
    }
}
