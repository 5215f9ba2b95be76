/*
 * Loads the settings from a JSON file under the program's base directory, fills ${VAR}
 * placeholders from the environment, then reads the data store settings into DataConfig. All of
 * this runs in the constructor, so DataConfig's init-only values are fixed once it returns.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;

namespace TorroZo.Common.Infrastructure;

public interface IAppConfig
{
    IConfiguration Settings { get; }
    DataConfig DataConfig { get; }
}

public class DataConfig
{
    public string SqlConnectionString { get; init; }
    public string RedisConnectionString { get; init; }
    public string ElasticSearchUrl { get; init; }
    public bool ElasticSearchEnabled { get; init; }
}

// Loads configs/appsettings.init.json; ${VAR} and ${VAR:-default} in its values come from the environment.
public class AppConfig : IAppConfig
{
    public const string DefaultSettingsFile = "configs/appsettings.init.json";

    public IConfiguration Settings { get; }
    public DataConfig DataConfig { get; }

    public AppConfig(string settingsFile = DefaultSettingsFile)
    {
        // optional: false makes a missing file throw here, before any property is set.
        var settings = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile(settingsFile, optional: false)
            .Build();
        // ToList snapshots the pairs before values are written back; section keys have null values
        // and are skipped.
        foreach (var (key, value) in settings.AsEnumerable().ToList())
        {
            if (value?.Contains("${") == true) settings[key] = ExpandEnvironment(value);
        }

        Settings = settings;
        // Expansion has already run, so these hold environment values; a missing key gives null,
        // and a missing elasticSearchEnabled gives false.
        DataConfig = new DataConfig
        {
            SqlConnectionString = settings["torrozo:data:sql"],
            RedisConnectionString = settings["torrozo:data:redis"],
            ElasticSearchUrl = settings["torrozo:data:elasticsearch"],
            ElasticSearchEnabled = settings.GetValue<bool>("torrozo:data:elasticSearchEnabled")
        };
    }

    /// <summary>
    /// ${NAME:-def} takes NAME from the environment, else def; ${NAME} unset or empty becomes "".
    /// E.g. "${DB_HOST:-localhost}:5432" with DB_HOST unset gives "localhost:5432".
    /// </summary>
    public static string ExpandEnvironment(string value) =>
        Regex.Replace(value, @"\$\{(\w+)(?::-([^}]*))?\}", match =>
        {
            var fromEnvironment = Environment.GetEnvironmentVariable(match.Groups[1].Value);
            return string.IsNullOrEmpty(fromEnvironment) ? match.Groups[2].Value : fromEnvironment;
        });
}
