// Stand-in for the maker's Restme.Utils helpers, written from their callers.
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using TorroZo.Restme.Dapper;
using Newtonsoft.Json;

namespace TorroZo.Restme.Utils;

public static class StringExtensions
{
    public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

    public static bool IsNotNullOrEmpty(this string value) => !string.IsNullOrEmpty(value);
}

public static class ObjectUtils
{
    public static string JsonSerialize(this object value) => JsonConvert.SerializeObject(value);

    public static T JsonDeserialize<T>(this string json, bool ignoreErrors = false) =>
        string.IsNullOrEmpty(json)
            ? default
            : JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings
            {
                Error = (_, args) => args.ErrorContext.Handled = ignoreErrors
            });

    public static object GetPropertyValue(this object value, string propertyName) =>
        value?.GetType().GetProperty(propertyName)?.GetValue(value);

    public static string GetStringValueOrEmpty(this object value, bool trim = false)
    {
        var text = value?.ToString() ?? string.Empty;
        return trim ? text.Trim() : text;
    }
}

public static class X
{
    public static bool EnumeratorIsNullOrEmpty<T>(IEnumerable<T> items) => items == null || !items.Any();
}

public static class BooleanUtils
{
    public static bool GetBooleanValueFromObject(object value, bool defaultValue) =>
        value switch
        {
            bool flag => flag,
            null => defaultValue,
            _ => bool.TryParse(value.ToString(), out var parsed) ? parsed : defaultValue
        };
}

public static class GuidUtils
{
    public static bool IsNotNullOrEmpty(this Guid? value) => value.HasValue && value.Value != Guid.Empty;

    public static bool IsNotNullOrEmpty(this Guid value) => value != Guid.Empty;
}

public static class DateTimeUtils
{
    // SQL Server's datetime holds 1753-01-01 to 9999-12-31.
    public static bool IsValidSqlDateTime(this DateTime? value) =>
        value >= new DateTime(1753, 1, 1) && value <= new DateTime(9999, 12, 31, 23, 59, 59);

    public static bool IsValidSqlDateTime(this DateTime value) => IsValidSqlDateTime((DateTime?)value);
}

public static class ThreadUtils
{
    public static void RunInBackgroundAndForget(this Task task) =>
        task?.ContinueWith(t => RestmeDb.Logger?.LogError(t.Exception, "Background task failed"),
            TaskContinuationOptions.OnlyOnFaulted);
}

public static class PerformanceUtils
{
    public const int SlowMilliseconds = 1000;

    public static void CheckAndAlertPerformance(this Stopwatch stopwatch, string operation)
    {
        if (stopwatch.ElapsedMilliseconds > SlowMilliseconds)
            RestmeDb.Logger?.LogWarning("Slow ({Milliseconds} ms): {Operation}", stopwatch.ElapsedMilliseconds, operation);
    }
}
