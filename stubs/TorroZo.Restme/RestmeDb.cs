// Stand-in for the maker's Restme.Dapper RestmeDb, written from its callers: Npgsql connections (PostgreSQL
// standing in for SQL Server) and the transaction that the queries made through it share.
using System.Data;
using Dapper;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace TorroZo.Restme.Dapper;

public class RestmeDb : IDisposable, IAsyncDisposable
{
    private readonly string _connectionString;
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

    // Outside a transaction, each statement runs on a pooled connection of its own, closed after it, so that no
    // connection is held between statements; inside one, on the transaction's connection under a savepoint, so that
    // a statement that fails leaves the transaction going, as on SQL Server.
    internal async Task<TV> RunAsync<TV>(string sql, object parameters,
        Func<NpgsqlConnection, CommandDefinition, Task<TV>> run)
    {
        var command = Command(sql, parameters);
        if (Transaction != null)
        {
            await _transaction.Inner.SaveAsync("statement");
            try
            {
                var result = await run(_transaction.Inner.Connection, command);
                await _transaction.Inner.ReleaseAsync("statement");
                return result;
            }
            catch (PostgresException)
            {
                await _transaction.Inner.RollbackAsync("statement");
                throw;
            }
        }

        await using var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();
        return await run(connection, command);
    }

    public async Task<IDbTransaction> GetDbTransactionAsync()
    {
        var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync();
        _transaction = new RestmeDbTransaction(await connection.BeginTransactionAsync());
        return _transaction;
    }

    private CommandDefinition Command(string sql, object parameters)
    {
        var command = new CommandDefinition(SqlDialect.ToPostgres(sql), SqlDialect.Parameters(sql, parameters),
            Transaction);
        Logger?.LogTrace("{Sql}", command.CommandText);
        return command;
    }

    public Task<TV> ExecuteScalarAsync<TV>(string sql, object parameters = null) =>
        RunAsync(sql, parameters, (connection, command) => connection.ExecuteScalarAsync<TV>(command));

    // A stored procedure is called with its parameters by name.
    public async Task<int> ExecuteAsync(string sql, object parameters = null,
        CommandType commandType = CommandType.Text)
    {
        if (commandType == CommandType.StoredProcedure)
        {
            sql = $"call {sql}({string.Join(", ", parameters?.GetType().GetProperties().Select(p => $"{p.Name} => @{p.Name}") ?? [])})";
        }

        return await RunAsync(sql, parameters, (connection, command) => connection.ExecuteAsync(command));
    }

    public Task<TV> FetchAsync<TV>(string sql, object parameters = null) =>
        RunAsync(sql, parameters, (connection, command) => connection.QueryFirstOrDefaultAsync<TV>(command));

    public async Task<List<TV>> FetchEnumerableAsync<TV>(string sql, object parameters = null) =>
        (await RunAsync(sql, parameters, (connection, command) => connection.QueryAsync<TV>(command))).ToList();

    public RestmeDbQuery<T> DbQuery<T>() => new(this);

    public Task<long> ExecuteInsertAsync(TorroZoDbQueryString query) => query.ExecuteInsertAsync();

    public Task<int> ExecuteAsync(TorroZoDbQueryString query) => query.ExecuteAsync();

    public void Dispose()
    {
        _transaction?.Dispose();
        GC.SuppressFinalize(this);
    }

    public async ValueTask DisposeAsync()
    {
        _transaction?.Dispose();
        GC.SuppressFinalize(this);
    }
}

// The transaction that the queries of a RestmeDb share until it is committed or rolled back, which closes its
// connection.
internal class RestmeDbTransaction(NpgsqlTransaction inner) : IDbTransaction
{
    private readonly NpgsqlConnection _connection = inner.Connection;
    public NpgsqlTransaction Inner { get; } = inner;
    public bool IsCompleted { get; private set; }
    public IDbConnection Connection => Inner.Connection;
    public IsolationLevel IsolationLevel => Inner.IsolationLevel;

    public void Commit()
    {
        Inner.Commit();
        Dispose();
    }

    public void Rollback()
    {
        Inner.Rollback();
        Dispose();
    }

    public void Dispose()
    {
        Inner.Dispose();
        _connection.Dispose();
        IsCompleted = true;
    }
}
