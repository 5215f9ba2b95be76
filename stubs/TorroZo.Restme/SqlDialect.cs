// Part of the Restme.Dapper stand-in: turns the commands' T-SQL into PostgreSQL's and their parameter
// objects into Dapper parameters. The functions and operators that T-SQL lines need otherwise come from
// stubs/sqlserver-on-postgres.sql.
using System.Collections;
using System.Data;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Dapper;
using Newtonsoft.Json;
using TorroZo.Restme.Dapper.Common;

namespace TorroZo.Restme.Dapper;

internal static class SqlDialect
{
    public static string ToPostgres(string sql)
    {
        sql = Regex.Replace(sql, @"\[(\w+)\]", "$1");
        // a three-part name [database].[dbo].[table] is read in the database of the connection
        sql = Regex.Replace(sql, @"\b\w+\.dbo\.(\w+)", "dbo.$1", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bN'", "'");
        sql = Regex.Replace(sql, @"\bin\s+@(\w+)", "= any(@$1)", RegexOptions.IgnoreCase);
        // SQL Server's default collation compares text case-insensitively
        sql = Regex.Replace(sql, @"\blike\b", "ilike", RegexOptions.IgnoreCase);
        var top = Regex.Match(sql, @"^\s*select\s+top\s*\(?\s*(\d+)\s*\)?\s+(.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        return OrderByClauses(top.Success ? $"select {top.Groups[2].Value} limit {top.Groups[1].Value}" : sql);
    }

    // Each "order by" list, up to the end of its (sub)query, sorts NULL as SQL Server does.
    private static string OrderByClauses(string sql)
    {
        var result = new StringBuilder();
        var position = 0;
        foreach (Match match in Regex.Matches(sql, @"\border\s+by\s", RegexOptions.IgnoreCase))
        {
            if (match.Index < position) continue;
            var end = match.Index + match.Length;
            for (var depth = 0; end < sql.Length; end++)
            {
                if (sql[end] == '(') depth++;
                else if (sql[end] == ')' && --depth < 0) break;
                else if (depth == 0 && Regex.IsMatch(sql[end..], @"^\b(limit|offset|for)\b", RegexOptions.IgnoreCase)) break;
            }

            result.Append(sql, position, match.Index + match.Length - position)
                .Append(OrderBy(sql[(match.Index + match.Length)..end])).Append(' ');
            position = end;
        }

        return result.Append(sql, position, sql.Length - position).ToString();
    }

    // SQL Server sorts NULL lowest: first going up, last going down.
    private static string OrderBy(string orderBy)
    {
        var terms = new List<string>();
        var depth = 0;
        var start = 0;
        for (var i = 0; i <= orderBy.Length; i++)
        {
            if (i < orderBy.Length && orderBy[i] == '(') depth++;
            if (i < orderBy.Length && orderBy[i] == ')') depth--;
            if (i < orderBy.Length && (orderBy[i] != ',' || depth > 0)) continue;
            var term = orderBy[start..i].Trim();
            start = i + 1;
            if (term.Length == 0) continue;
            terms.Add(Regex.IsMatch(term, @"\bnulls\s+(first|last)$", RegexOptions.IgnoreCase) ? term
                : Regex.IsMatch(term, @"\bdesc$", RegexOptions.IgnoreCase) ? term + " nulls last"
                : term + " nulls first");
        }

        return string.Join(", ", terms);
    }

    // Every public property of the parameter objects (later ones win), keeping those that the SQL names.
    public static DynamicParameters Parameters(string sql, object parameters)
    {
        var result = new DynamicParameters();
        var all = new Dictionary<string, (object Value, Type Type)>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in parameters is ParameterList list ? list : [parameters])
        {
            foreach (var (name, value, type) in Values(source)) all[name] = (value, type);
        }

        // as SQL Server does, a parameter that the statement names and nobody gives is an error (PostgreSQL
        // would read a bare @name as abs(name))
        var code = Regex.Replace(sql, "'[^']*'", "''");
        foreach (var name in Regex.Matches(code, @"(?<![\w@])@(\w+)").Select(m => m.Groups[1].Value)
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!all.TryGetValue(name, out var parameter))
                throw new ArgumentException($"Must declare the scalar variable \"@{name}\".", name);
            var (value, type) = parameter;
            // a null keeps the type of its property, so that PostgreSQL can resolve isnull(@x, ..)
            result.Add(name, value is Enum ? Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType())) : value,
                value == null ? NullType(type) : null);
        }

        return result;
    }

    private static DbType? NullType(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type.IsEnum) type = Enum.GetUnderlyingType(type);
        return type == typeof(string) ? DbType.String
            : type == typeof(long) ? DbType.Int64
            : type == typeof(int) ? DbType.Int32
            : type == typeof(short) ? DbType.Int16
            : type == typeof(bool) ? DbType.Boolean
            : type == typeof(decimal) ? DbType.Decimal
            : type == typeof(double) ? DbType.Double
            : type == typeof(DateTime) ? DbType.DateTime
            : type == typeof(Guid) ? DbType.Guid
            : null;
    }

    private static IEnumerable<(string, object, Type)> Values(object source)
    {
        switch (source)
        {
            case null:
                yield break;
            case IDictionary<string, object> dictionary:
                foreach (var (key, value) in dictionary) yield return (key, value, value?.GetType());
                yield break;
            case IDictionary<string, string> dictionary:
                foreach (var (key, value) in dictionary) yield return (key, value, typeof(string));
                yield break;
            case DynamicParameters dynamicParameters:
                // the objects it was made from (Dapper keeps them aside), then the parameters added by name
                var templates = typeof(DynamicParameters).GetField("templates", BindingFlags.NonPublic | BindingFlags.Instance)
                    ?.GetValue(dynamicParameters) as IEnumerable<object>;
                foreach (var template in templates ?? [])
                foreach (var value in Values(template))
                    yield return value;
                foreach (var name in dynamicParameters.ParameterNames)
                {
                    var value = ((SqlMapper.IParameterLookup)dynamicParameters)[name];
                    yield return (name, value, value?.GetType());
                }

                yield break;
            default:
                foreach (var property in source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (property.GetIndexParameters().Length > 0 || !IsValue(property.PropertyType) && !IsJson(property)) continue;
                    var value = property.GetValue(source);
                    yield return IsJson(property)
                        ? (property.Name, value == null ? null : JsonConvert.SerializeObject(value), typeof(string))
                        : (property.Name, value, property.PropertyType);
                }

                yield break;
        }
    }

    public static bool IsValue(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) ||
            type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(Guid) ||
            type == typeof(TimeSpan) || type == typeof(byte[]))
            return true;
        // a list of values goes to PostgreSQL as one array (see "= any(@list)" above)
        return type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(type) &&
               type.GetInterfaces().Concat([type]).Any(i => i.IsGenericType &&
                                                             i.GetGenericTypeDefinition() == typeof(IEnumerable<>) &&
                                                             IsScalar(i.GetGenericArguments()[0]));
    }

    private static bool IsScalar(Type type) =>
        IsValue(type) && (type == typeof(string) || !typeof(IEnumerable).IsAssignableFrom(type));

    // A member marked [RestmeDbColumn(dbType: "json")] is stored as JSON text (Newtonsoft) in its column.
    public static bool IsJson(PropertyInfo property) =>
        property.GetCustomAttribute<RestmeDbColumnAttribute>()?.DbType == "json";

    // Lets Dapper read the JSON members of the rows of this type.
    public static void MapJson(Type rowType)
    {
        foreach (var property in rowType.GetProperties().Where(IsJson))
            if (!SqlMapper.HasTypeHandler(property.PropertyType)) SqlMapper.AddTypeHandler(property.PropertyType, new JsonHandler());
    }

    private class JsonHandler : SqlMapper.ITypeHandler
    {
        public void SetValue(IDbDataParameter parameter, object value) => parameter.Value = JsonConvert.SerializeObject(value);

        public object Parse(Type destinationType, object value) => JsonConvert.DeserializeObject((string)value, destinationType);
    }
}

internal class ParameterList : List<object>
{
}
