using TorroZo.Common.Global;
using TorroZo.Data.DbProviders;
using TorroZo.Restme.MongoDb.Configuration;

namespace TorroZo.Data;

public interface IOEliteDataRepository<out T> where T : DbCentre
{
    T DbCentre { get; }
    
    IAppConfig AppConfig { get; }
}
