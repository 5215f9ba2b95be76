using TorroZo.Common.Infrastructure;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data;

// The relational data store: one query property per table, in the DbCentre.*.cs files beside this one.
public partial class DbCentre : RestmeDb
{
    /// <summary>
    /// The parameterless form always reads configuration from OeCore.Instance.
    /// </summary>
    public DbCentre() : this(OeCore.Instance.AppConfig)
    {
    }

    /// <summary>
    /// The connection string is resolved inside the base-call argument, so a missing value throws
    /// before RestmeDb's constructor runs.
    /// </summary>
    protected DbCentre(IAppConfig platformAppConfig)
        : base(ResolveSqlConnectionString(platformAppConfig))
    {
    }

    // The SQL connection string is required; an empty or missing value fails fast.
    public static string ResolveSqlConnectionString(IAppConfig platformAppConfig)
    {
        // A null DataConfig, a null string and a whitespace-only string all fall through to the
        // throw below.
        var connectionString = platformAppConfig.DataConfig?.SqlConnectionString;
        if (!string.IsNullOrWhiteSpace(connectionString))
            return connectionString;

        throw new InvalidOperationException(
            "Required configuration key 'torrozo:data:sql' resolved to an empty value for " +
            $"{platformAppConfig.GetType().Name}. If this key is populated through an " +
            "environment-variable hook such as ${TORROZO_SQL_CONNECTION_STRING} or " +
            "${TORROZO_SQL_CONNECTION_STRING:-Host=127.0.0.1;Database=torrozo}, the variable is " +
            "absent or set-but-empty. Set the variable to a valid database connection " +
            "string, or provide a literal value under 'torrozo:data:sql' in " +
            "configs/appsettings.init.json.");
    }
}
