// Stand-in for the maker's Restme.Dapper fluent calls (QueryExtensions), written from their callers:
// db.Table.Query(where).Params(..).Paginated(..).FetchAsync<T, TC>(), Insert(..).ExecuteInsertAsync(),
// Update(..), Delete(..), FullQuery(sql).

namespace TorroZo.Restme.Dapper;

public static class QueryExtensions
{
    public static RestmeDbQuery<T> Query<T>(this RestmeDbQuery<T> query, string condition = null,
        string orderBy = null, string[] columns = null, string[] excludedColumns = null)
    {
        query.Kind = TorroZoDbQueryString.Statement.Select;
        query.Condition = condition;
        query.OrderBy = orderBy;
        query.Columns = columns;
        query.ExcludedColumns = excludedColumns;
        return query;
    }

    public static RestmeDbQuery<T> Query<T>(this RestmeDbQuery<T> query, string condition, string[] columns) =>
        query.Query(condition, null, columns);

    public static RestmeDbQuery<T> Query<T>(this RestmeDbQuery<T> query, string condition, object parameters) =>
        query.Query(condition).Params(parameters);

    public static RestmeDbQuery<T> Query<T>(this IRestmeDbQuery<T> query, string condition = null,
        string orderBy = null) =>
        ((RestmeDbQuery<T>)query).Query(condition, orderBy);

    // Reads TResult rows from the table (or view) of another entity's query.
    public static RestmeDbQuery<TResult> Query<TResult, TSource>(this RestmeDbQuery<TSource> query,
        string condition = null, string orderBy = null) =>
        new RestmeDbQuery<TResult>(query.Db, query.TableName) { CustomSelectTableSource = query.Source }
            .Query(condition, orderBy);

    public static RestmeDbQuery<T> Where<T>(this RestmeDbQuery<T> query, string condition)
    {
        query.Condition = string.IsNullOrWhiteSpace(query.Condition) ? condition : $"({query.Condition}) and ({condition})";
        return query;
    }

    public static RestmeDbQuery<T> FullQuery<T>(this RestmeDbQuery<T> query, string sql)
    {
        query.Kind = TorroZoDbQueryString.Statement.Full;
        query.Sql = sql;
        return query;
    }

    public static RestmeDbQuery<T> Params<T>(this RestmeDbQuery<T> query, object parameters)
    {
        query.Parameters.Add(parameters);
        return query;
    }

    public static RestmeDbQuery<T> AddParams<T>(this RestmeDbQuery<T> query, object parameters) =>
        query.Params(parameters);

    // Page pageIndex (from 0) of pageSize rows; a pageSize of 0 reads all of them.
    public static RestmeDbQuery<T> Paginated<T>(this RestmeDbQuery<T> query, int pageIndex, int pageSize,
        string orderBy = null) =>
        (RestmeDbQuery<T>)((TorroZoDbQueryString)query).Paginated(pageIndex, pageSize, orderBy);

    public static TorroZoDbQueryString Paginated(this TorroZoDbQueryString query, int pageIndex, int pageSize,
        string orderBy = null)
    {
        query.PageIndex = Math.Max(0, pageIndex);
        query.PageSize = pageSize;
        if (!string.IsNullOrWhiteSpace(orderBy)) query.OrderBy = orderBy;
        return query;
    }

    public static RestmeDbQuery<T> Paginated<T>(this RestmeDbQuery<T> table, RestmeDbQuery<T> query, int pageIndex,
        int pageSize, string orderBy = null) =>
        query.Paginated(pageIndex, pageSize, orderBy);

    public static RestmeDbQuery<T> Insert<T, TE>(this RestmeDbQuery<T> query, TE entity, bool grabKey = true)
        where TE : T =>
        query.Insert(entity, null, null, grabKey);

    public static RestmeDbQuery<T> Insert<T, TE>(this RestmeDbQuery<T> query, TE entity, string[] columns,
        string[] excludedColumns, bool grabKey = true) where TE : T
    {
        query.Kind = TorroZoDbQueryString.Statement.Write;
        query.ReturnsKey = grabKey;
        query.Parameters.Insert(0, entity);
        query.BuildWrite = async () =>
        {
            var written = await query.WritableColumnsAsync(entity, columns, excludedColumns);
            var identity = grabKey ? await query.IdentityColumnAsync() : null;
            return $"insert into {query.TableName} ({string.Join(", ", written)}) " +
                   $"values ({string.Join(", ", written.Select(c => "@" + c))})" +
                   (identity == null ? "" : $" returning {identity}");
        };
        return query;
    }

    public static RestmeDbQuery<T> Update<T, TE>(this RestmeDbQuery<T> query, TE entity, string condition = null,
        string[] columns = null, params string[] excludedColumns) where TE : T
    {
        query.Kind = TorroZoDbQueryString.Statement.Write;
        query.Parameters.Insert(0, entity);
        query.BuildWrite = async () =>
        {
            var written = await query.WritableColumnsAsync(entity, columns, excludedColumns);
            // with no condition, the entity's own row
            return $"update {query.TableName} set {string.Join(", ", written.Select(c => $"{c} = @{c}"))}" +
                   WhereClause(condition ?? query.Condition ?? "Id = @Id");
        };
        return query;
    }

    // Sets each column (key) to the parameter (value) of that name.
    public static RestmeDbQuery<T> Update<T>(this RestmeDbQuery<T> query, Dictionary<string, string> columns,
        string condition, object parameters = null)
    {
        query.Kind = TorroZoDbQueryString.Statement.Write;
        query.Params(parameters);
        query.BuildWrite = () => Task.FromResult(
            $"update {query.TableName} set {string.Join(", ", columns.Select(c => $"{c.Key} = @{c.Value}"))}" +
            WhereClause(condition ?? query.Condition));
        return query;
    }

    public static RestmeDbQuery<T> Delete<T>(this RestmeDbQuery<T> query, string condition, object parameters = null)
    {
        query.Kind = TorroZoDbQueryString.Statement.Write;
        query.Params(parameters);
        query.BuildWrite = () => Task.FromResult($"delete from {query.TableName}" + WhereClause(condition ?? query.Condition));
        return query;
    }

    public static RestmeDbQuery<T> Delete<T>(this RestmeDbQuery<T> query, T entity, string condition) =>
        query.Delete(condition, entity);

    // Deletes the rows whose columns equal the values of the keys' properties.
    public static RestmeDbQuery<T> Delete<T>(this RestmeDbQuery<T> query, object keys) =>
        query.Delete(string.Join(" and ", keys.GetType().GetProperties().Select(p => $"{p.Name} = @{p.Name}")), keys);

    private static string WhereClause(string condition) =>
        string.IsNullOrWhiteSpace(condition) ? "" : $" where {condition}";

    public static async Task<T> FetchAsync<T>(this RestmeDbQuery<T> query) =>
        (await query.QueryAsync<T>()).FirstOrDefault();

    // The first row; or, for a collection type, all of them.
    public static async Task<TR> FetchAsync<TR>(this TorroZoDbQueryString query)
    {
        var itemType = CollectionItemType(typeof(TR));
        if (itemType == null) return (await query.QueryAsync<TR>()).FirstOrDefault();
        var result = Activator.CreateInstance<TR>();
        foreach (var row in await query.QueryAsync(itemType)) ((System.Collections.IList)result).Add(row);
        typeof(TR).GetProperty("TotalRecordsCount")!.SetValue(result, await query.TotalAsync(((System.Collections.IList)result).Count));
        return result;
    }

    private static Type CollectionItemType(Type type)
    {
        for (var t = type; t != null; t = t.BaseType)
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(BaseEntityCollection<>))
                return t.GetGenericArguments()[0];
        return null;
    }

    // The rows of the page, and the number of rows in all pages.
    public static async Task<TC> FetchAsync<TR, TC>(this TorroZoDbQueryString query)
        where TR : BaseEntity where TC : BaseEntityCollection<TR>, new()
    {
        var result = new TC();
        result.AddRange(await query.QueryAsync<TR>());
        result.TotalRecordsCount = await query.TotalAsync(result.Count);
        return result;
    }

    public static Task<List<T>> FetchEnumerableAsync<T>(this RestmeDbQuery<T> query) =>
        query.QueryAsync<T>();

    public static Task<List<TR>> FetchEnumerableAsync<TR>(this TorroZoDbQueryString query) =>
        query.QueryAsync<TR>();

    public static async Task<int> ExecuteAsync(this TorroZoDbQueryString query) =>
        await query.Db.ExecuteAsync(await query.StatementSqlAsync(), query.Parameters);

    public static async Task<TV> ExecuteScalarAsync<TV>(this TorroZoDbQueryString query) =>
        await query.Db.ExecuteScalarAsync<TV>(await query.StatementSqlAsync(), query.Parameters);

    // The key of the inserted row where the table has one, else the number of rows written.
    public static async Task<long> ExecuteInsertAsync(this TorroZoDbQueryString query)
    {
        var sql = await query.StatementSqlAsync();
        return query.ReturnsKey && sql.Contains(" returning ", StringComparison.OrdinalIgnoreCase)
            ? await query.Db.ExecuteScalarAsync<long>(sql, query.Parameters)
            : await query.Db.ExecuteAsync(sql, query.Parameters);
    }

    public static async Task<TK> ExecuteInsertAsync<TK>(this TorroZoDbQueryString query) =>
        (TK)Convert.ChangeType(await query.ExecuteInsertAsync(), typeof(TK));
}
