// Stand-in for the maker's Restme.Dapper query classes, written from their callers. A RestmeDbQuery<T>
// is one table (its [RestmeTable] name, else the entity's name with an "s") and the statement being built
// on it; it runs through Dapper on the RestmeDb's connection and transaction. Inserts and updates write the
// entity's properties that the table has as columns.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.RegularExpressions;
using Dapper;
using TorroZo.Restme.Dapper.Common;

namespace TorroZo.Restme.Dapper;

public interface IRestmeDbEntity
{
}

public interface IRestmeDbQuery<out T>
{
    string CustomSelectTableSource { get; set; }
}

// The statement being built on one table.
public abstract class TorroZoDbQueryString
{
    private static readonly ConcurrentDictionary<string, TableColumn[]> TableColumns = new();

    internal enum Statement
    {
        Select,
        Full,
        Write
    }

    internal record TableColumn(string Name, bool IsIdentity);

    protected TorroZoDbQueryString(RestmeDb db, string tableName, Type entityType)
    {
        Db = db;
        EntityType = entityType;
        var table = entityType.GetCustomAttribute<RestmeTableAttribute>();
        TableName = tableName ?? table?.TableName ?? entityType.Name + "s";
        TableExcludedColumns = table?.ExcludedColumns ?? [];
    }

    public RestmeDb Db { get; }

    public string TableName { get; }

    // Where SELECTs read from (a view), when not from the table.
    public virtual string CustomSelectTableSource { get; set; }

    internal Type EntityType { get; }
    internal string[] TableExcludedColumns { get; }
    internal Statement Kind { get; set; }
    internal string Sql { get; set; }
    internal string Condition { get; set; }
    internal string OrderBy { get; set; }
    internal string[] Columns { get; set; }
    internal string[] ExcludedColumns { get; set; }
    internal ParameterList Parameters { get; } = [];
    internal int? PageIndex { get; set; }
    internal int PageSize { get; set; }
    internal bool ReturnsKey { get; set; }
    internal Func<Task<string>> BuildWrite { get; set; }

    internal string Source => CustomSelectTableSource ?? TableName;

    internal async Task<TableColumn[]> GetTableColumnsAsync(string table)
    {
        if (TableColumns.TryGetValue(table.ToLowerInvariant(), out var columns)) return columns;
        columns = (await Db.FetchEnumerableAsync<(string, string, string)>(
                "select column_name, is_identity, column_default from information_schema.columns " +
                "where table_name = lower(@table) and table_schema = any(current_schemas(false)) order by ordinal_position",
                new { table }))
            .Select(c => new TableColumn(c.Item1, c.Item2 == "YES" || c.Item3?.StartsWith("nextval") == true))
            .ToArray();
        if (columns.Length == 0) throw new InvalidOperationException($"Table or view {table} does not exist");
        return TableColumns[table.ToLowerInvariant()] = columns;
    }

    // The columns that an insert or update of this entity writes.
    internal async Task<List<string>> WritableColumnsAsync(object entity, string[] columns, string[] excludedColumns)
    {
        var tableColumns = await GetTableColumnsAsync(TableName);
        var readOnly = EntityType.GetProperties()
            .Where(p => p.GetCustomAttribute<RestmeDbColumnAttribute>()?.Type == RestmeDbColumnType.ReadOnly)
            .Select(p => p.Name);
        var skipped = new HashSet<string>(TableExcludedColumns.Concat(excludedColumns ?? []).Concat(readOnly),
            StringComparer.OrdinalIgnoreCase);
        var properties = entity.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && (SqlDialect.IsValue(p.PropertyType) || SqlDialect.IsJson(p)))
            .Select(p => p.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return tableColumns
            .Where(c => !c.IsIdentity && properties.Contains(c.Name) && !skipped.Contains(c.Name) &&
                        (columns == null || columns.Contains(c.Name, StringComparer.OrdinalIgnoreCase)))
            .Select(c => c.Name)
            .ToList();
    }

    internal async Task<string> IdentityColumnAsync() =>
        (await GetTableColumnsAsync(TableName)).FirstOrDefault(c => c.IsIdentity)?.Name;

    internal async Task<string> SelectSqlAsync()
    {
        if (Kind == Statement.Full) return Sql;
        var columns = Columns?.Length > 0 ? string.Join(", ", Columns) : "*";
        if (Columns == null && ExcludedColumns?.Length > 0)
        {
            columns = string.Join(", ", (await GetTableColumnsAsync(Source)).Select(c => c.Name)
                .Where(c => !ExcludedColumns.Contains(c, StringComparer.OrdinalIgnoreCase)));
        }

        return $"select {columns} from {Source}" + (string.IsNullOrWhiteSpace(Condition) ? "" : $" where {Condition}");
    }

    internal async Task<string> PagedSqlAsync()
    {
        var sql = await SelectSqlAsync();
        var orderBy = string.IsNullOrWhiteSpace(OrderBy) ? "" : $" order by {OrderBy}";
        if (PageIndex == null) return sql + orderBy;
        sql = $"select * from ({sql}) as paged{orderBy}";
        return PageSize > 0 ? $"{sql} offset {PageIndex * PageSize} limit {PageSize}" : sql;
    }

    internal async Task<string> StatementSqlAsync() =>
        Kind switch
        {
            Statement.Write => await BuildWrite(),
            Statement.Full => PageIndex == null ? Sql : await PagedSqlAsync(),
            _ => await PagedSqlAsync()
        };

    // The number of rows in all pages: counted where the statement reads a page.
    internal async Task<long> TotalAsync(int rowsRead) =>
        PageIndex == null || Kind == Statement.Write
            ? rowsRead
            : await Db.ExecuteScalarAsync<long>($"select count(*) from ({await SelectSqlAsync()}) as counted", Parameters);

    // The rows that the statement reads, or that a write statement wrote.
    internal async Task<List<object>> QueryAsync(Type rowType)
    {
        var sql = await StatementSqlAsync();
        if (Kind == Statement.Write) sql = Regex.Replace(sql, @"\s+returning\s+\w+$", "") + " returning *";
        SqlDialect.MapJson(rowType);
        return (await Db.RunAsync(sql, Parameters, (connection, command) => connection.QueryAsync(rowType, command))).ToList();
    }

    internal async Task<List<TR>> QueryAsync<TR>() => (await QueryAsync(typeof(TR))).Cast<TR>().ToList();
}

public class RestmeDbQuery<T> : TorroZoDbQueryString, IRestmeDbQuery<T>
{
    public RestmeDbQuery(RestmeDb db, string tableName = null) : base(db, tableName, typeof(T))
    {
    }
}
