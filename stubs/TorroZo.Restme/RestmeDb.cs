// Stand-in for the maker's Restme.Dapper RestmeDb, written from its callers: one Npgsql connection
// (PostgreSQL standing in for SQL Server) and the transaction that the queries made through it share.
using System.Data;
using Dapper;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace TorroZo.Restme.Dapper;

public class RestmeDb : IDisposable, IAsyncDisposable
{
    private readonly string _connectionString;
    private NpgsqlConnection _connection;
    private RestmeDbTransaction _transaction;

    static RestmeDb()
    {
        // SQL Server's datetime has no time zone: keep DateTime as PostgreSQL's timestamp, whatever its Kind.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
    }

    public RestmeDb(string connectionString)
    {
        _connectionString = connectionString;
    }

    public static ILogger Logger { get; set; }

    internal IDbTransaction Transaction => _transaction is { IsCompleted: false } ? _transaction.Inner : null;

    internal async Task<NpgsqlConnection> GetConnectionAsync()
    {
        if (_connection == null)
        {
            _connection = new NpgsqlConnection(_connectionString);
            await _connection.OpenAsync();
        }

        return _connection;
    }

    public async Task<IDbTransaction> GetDbTransactionAsync()
    {
        var connection = await GetConnectionAsync();
        _transaction = new RestmeDbTransaction(await connection.BeginTransactionAsync());
        return _transaction;
    }

    internal async Task<CommandDefinition> CommandAsync(string sql, object parameters)
    {
        var connection = await GetConnectionAsync();
        var command = new CommandDefinition(SqlDialect.ToPostgres(sql), SqlDialect.Parameters(sql, parameters),
            Transaction);
        Logger?.LogTrace("{Sql}", command.CommandText);
        return command;
    }

    public async Task<TV> ExecuteScalarAsync<TV>(string sql, object parameters = null) =>
        await (await GetConnectionAsync()).ExecuteScalarAsync<TV>(await CommandAsync(sql, parameters));

    // A stored procedure is called with its parameters by name.
    public async Task<int> ExecuteAsync(string sql, object parameters = null,
        CommandType commandType = CommandType.Text)
    {
        if (commandType == CommandType.StoredProcedure)
        {
            sql = $"call {sql}({string.Join(", ", parameters?.GetType().GetProperties().Select(p => $"{p.Name} => @{p.Name}") ?? [])})";
        }

        return await (await GetConnectionAsync()).ExecuteAsync(await CommandAsync(sql, parameters));
    }

    public async Task<TV> FetchAsync<TV>(string sql, object parameters = null) =>
        await (await GetConnectionAsync()).QueryFirstOrDefaultAsync<TV>(await CommandAsync(sql, parameters));

    public async Task<List<TV>> FetchEnumerableAsync<TV>(string sql, object parameters = null) =>
        (await (await GetConnectionAsync()).QueryAsync<TV>(await CommandAsync(sql, parameters))).ToList();

    public RestmeDbQuery<T> DbQuery<T>() => new(this);

    public Task<long> ExecuteInsertAsync(TorroZoDbQueryString query) => query.ExecuteInsertAsync();

    public Task<int> ExecuteAsync(TorroZoDbQueryString query) => query.ExecuteAsync();

    public void Dispose()
    {
        _transaction?.Dispose();
        _connection?.Dispose();
        GC.SuppressFinalize(this);
    }

    public async ValueTask DisposeAsync()
    {
        _transaction?.Dispose();
        if (_connection != null) await _connection.DisposeAsync();
        GC.SuppressFinalize(this);
    }
}

// The transaction that the queries of a RestmeDb share until it is committed or rolled back.
internal class RestmeDbTransaction(NpgsqlTransaction inner) : IDbTransaction
{
    public NpgsqlTransaction Inner { get; } = inner;
    public bool IsCompleted { get; private set; }
    public IDbConnection Connection => Inner.Connection;
    public IsolationLevel IsolationLevel => Inner.IsolationLevel;

    public void Commit()
    {
        Inner.Commit();
        IsCompleted = true;
    }

    public void Rollback()
    {
        Inner.Rollback();
        IsCompleted = true;
    }

    public void Dispose()
    {
        Inner.Dispose();
        IsCompleted = true;
    }
}
