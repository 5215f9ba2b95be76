/*
 * Exposes a read-only DbCentre instance alongside the application configuration.
 */
namespace TorroZo.Data;

/// <summary>
/// Covariant T lets a repository of a derived DbCentre stand in for
/// IOEliteDataRepository&lt;DbCentre&gt;.
/// </summary>
public interface IOEliteDataRepository<out T> where T : DbCentre
{
    T DbCentre { get; }
    
    IAppConfig AppConfig { get; }
}
