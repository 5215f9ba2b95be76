using TorroZo.Common.Infrastructure;

namespace TorroZo.Data;

public abstract class DbCentre : TorroZo.Restme.MongoDb.MongoDbCentre, IDbCentre
{
    protected DbCentre(IAppConfig platformAppConfig)
        : base(ResolveMongoConnectionString(platformAppConfig))
    {
    }

    // The MongoDB connection string is required; an empty or missing value fails fast.
    public static string ResolveMongoConnectionString(IAppConfig platformAppConfig)
    {
        var connectionString = platformAppConfig.DataConfig?.MongoDbConnectionString;
        if (!string.IsNullOrWhiteSpace(connectionString))
            return connectionString;

        throw new InvalidOperationException(
            "Required configuration key 'torrozo:data:mongodb' resolved to an empty value for " +
            $"{platformAppConfig.GetType().Name}. If this key is populated through an " +
            "environment-variable hook such as ${MONGO_CONNECTION_STRING} or " +
            "${MONGO_CONNECTION_STRING:-mongodb://localhost:27017/db}, the variable is " +
            "absent or set-but-empty. Set the variable to a valid MongoDB connection " +
            "string, or provide a literal value under 'torrozo:data:mongodb' in " +
            "configs/appsettings.init.json.");
    }
}
