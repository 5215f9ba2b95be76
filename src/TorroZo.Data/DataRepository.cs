/*
 * Base repository holding a DbCentre-derived store and configuration, set once at construction.
 */
using TorroZo.Common.Infrastructure;

namespace TorroZo.Data;

public abstract class DataRepository<T>(T dbCentre, IAppConfig appConfig) : IDataRepository<T> where T : DbCentre
{
    /// <summary>
    /// Null arguments throw, so both properties are never null.
    /// </summary>
    public T DbCentre { get; } = dbCentre ?? throw new ArgumentNullException(nameof(dbCentre));
    public IAppConfig AppConfig { get; } = appConfig ?? throw new ArgumentNullException(nameof(appConfig));
}
