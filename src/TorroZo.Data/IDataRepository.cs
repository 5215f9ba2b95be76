/*
 * Exposes a repository's store and configuration; the store type is covariant.
 */
using TorroZo.Common.Infrastructure;

namespace TorroZo.Data;

public interface IDataRepository<out T> where T : DbCentre
{
    public IAppConfig AppConfig { get; }
    public T DbCentre { get; }
}
