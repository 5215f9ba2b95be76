/*
 * Builds a fresh PostgreSQL database that the test classes marked with the "db" collection share,
 * and clears the Redis cache. The constructor first drops and recreates the database through the
 * postgres maintenance database. It then connects to the new database and runs the stub script,
 * followed by every script under src/db. The repository root is found by walking up from the test
 * binaries.
 */
using Npgsql;

namespace TorroZo.Data.Tests;

// Recreates the torrozo database from stubs/sqlserver-on-postgres.sql and src/db/*.sql once per run, and empties
// the cache, whose keys are the database's ids.
public class DatabaseFixture
{
    public DatabaseFixture()
    {
        // The target database name comes from the app's configured connection string. The admin
        // connection goes to postgres because a database cannot be dropped while connected to it.
        var connection = new NpgsqlConnectionStringBuilder(OeCore.Instance.AppConfig.DataConfig.SqlConnectionString);
        var database = connection.Database;
        connection.Pooling = false; // a pooled session would keep the search_path from before the setup
        connection.Database = "postgres";
        using (var admin = new NpgsqlConnection(connection.ConnectionString))
        {
            admin.Open();
            // "with (force)" ends other sessions still connected, so the drop does not fail on
            // them.
            Run(admin, $"drop database if exists {database} with (force)");
            Run(admin, $"create database {database}");
        }

        connection.Database = database;
        using var db = new NpgsqlConnection(connection.ConnectionString);
        db.Open();
        var root = RepositoryRoot();
        Run(db, File.ReadAllText(Path.Combine(root, "stubs", "sqlserver-on-postgres.sql")));
        // The scripts run in ordinal file-name order after the stub script, so a later script can
        // rely on what an earlier one created.
        foreach (var file in Directory.GetFiles(Path.Combine(root, "src", "db"), "*.sql").Order(StringComparer.Ordinal))
            Run(db, File.ReadAllText(file));
        // FLUSHDB empties the current Redis database, so no cached entry points at ids from the
        // dropped database.
        OeCore.Instance.DataCacheRedis.Database.Execute("FLUSHDB");
    }

    private static void Run(NpgsqlConnection connection, string sql)
    {
        using var command = new NpgsqlCommand(sql, connection);
        command.ExecuteNonQuery();
    }

    private static string RepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // The loop walks up from the build output folder until it finds the stub script, and it
        // throws once it reaches the filesystem root without a match.
        while (!File.Exists(Path.Combine(directory.FullName, "stubs", "sqlserver-on-postgres.sql")))
            directory = directory.Parent ?? throw new DirectoryNotFoundException("stubs/sqlserver-on-postgres.sql");
        return directory.FullName;
    }
}

/// <summary>
/// xUnit gives all classes marked [Collection("db")] one shared instance of the fixture and runs
/// them one after another, not in parallel.
/// </summary>
[CollectionDefinition("db")]
public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
{
}
