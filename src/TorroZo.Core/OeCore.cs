/*
 * Builds the platform singleton on first use of Instance, whose constructor creates a console
 * logger with a level taken from settings and hands it to RestmeDb. Settings are read through
 * AppConfig on each property access, and the static log helpers do nothing while Logger is still
 * null, before Instance is first reached.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TorroZo.Restme.Dapper;

namespace TorroZo;

// The platform singleton: settings, logging and the engines that the commands reach through OeCore.Instance.
public partial class OeCore
{
    /// <summary>
    /// Lazy in its default mode builds the instance only once, even when several threads ask at the
    /// same time.
    /// </summary>
    private static readonly Lazy<OeCore> LazyInstance = new(() => new OeCore(new AppConfig()));

    public static OeCore Instance => LazyInstance.Value;

    public static ILogger Logger { get; private set; }

    public IAppConfig AppConfig { get; }

    /// <summary>
    /// Read from settings on each access; a missing key reads as false.
    /// </summary>
    public bool IsInProduction => AppConfig.Settings.GetValue<bool>("torrozo:isInProduction");

    public long TorroZoAccountId => AppConfig.Settings.GetValue<long>("torrozo:torrozoAccountId");

    public string GoogleMapApiKey => AppConfig.Settings["torrozo:googleMapApiKey"];

    /// <summary>
    /// A missing key falls back to 5000 ms; the Elastic client's request timeout uses this value.
    /// </summary>
    public int DefaultCancellationTokenTimeoutMilliseconds =>
        AppConfig.Settings.GetValue("torrozo:cancellationTimeoutMilliseconds", 5000);

    private OeCore(IAppConfig appConfig)
    {
        AppConfig = appConfig;
        // Parsing ignores case, so "debug" gives Debug; a missing or unknown value falls back to
        // Warning.
        var logLevel = Enum.TryParse<LogLevel>(appConfig.Settings["torrozo:logLevel"], true, out var level)
            ? level
            : LogLevel.Warning;
        Logger = LoggerFactory.Create(builder => builder.AddConsole().SetMinimumLevel(logLevel))
            .CreateLogger("TorroZo");
        // Shares the logger with the data layer, so its messages go to the same console output.
        RestmeDb.Logger = Logger;
    }

    public static void LogError(EventId eventId, Exception exception, string message, params object[] args) =>
        Logger?.LogError(eventId, exception, message, args);

    public static void LogError(string message, Exception exception = null) =>
        Logger?.LogError(exception, message);

    public static void LogWarning(string message, Exception exception = null) =>
        Logger?.LogWarning(exception, message);

    public static void LogDebug(string message, Exception exception = null) =>
        Logger?.LogDebug(exception, message);

    public static void LogCritical(string message, Exception exception = null) =>
        Logger?.LogCritical(exception, message);

    public static class Presets
    {
        public static class LogEventIds
        {
            public static class General
            {
                public const int BusinessLogicCustomErrorId = 1000;
                public const string BusinessLogicCustomErrorName = "BusinessLogicCustomError";
            }

            public static class Database
            {
                /// <summary>
                /// Database event ids run from 2000, apart from the general business-logic id 1000.
                /// </summary>
                public static readonly EventId GeneralError = new(2000, nameof(GeneralError));
                public static readonly EventId InsertError = new(2001, nameof(InsertError));
                public static readonly EventId UpdateError = new(2002, nameof(UpdateError));
                public static readonly EventId ExecutionError = new(2003, nameof(ExecutionError));
                public static readonly EventId LogicConflicts = new(2004, nameof(LogicConflicts));
            }
        }
    }
}
