/*
 * Stores and looks up app authorization records, with each static method opening its own DbCentre
 * and disposing it when it finishes, so calls share no state. Creation inserts inside a
 * transaction and then reads the stored row back. The find methods build a filter, fetch every
 * matching row into a collection, and then hand the rows out one by one as an async sequence.
 */
using System.Collections.Immutable;
using TorroZo.Common.Users;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Users;

public class AppAuthorizationCommand
{
    public static async ValueTask<AppAuthorization?> CreateAsync(AppAuthorization authorization)
    {
        // Both ids must be positive. A null authorization makes the lifted comparison false, so
        // the method skips the database and returns null.
        if (authorization?.AuthorizedTorroZoAccountId > 0 && authorization.AppClientId > 0)
        {
            using var db = new DbCentre();
            // Commit is reached only when the insert returns a positive generated key.
            using var trans = await db.GetDbTransactionAsync();
            var newId = await db.AppAuthorizations
                .Insert(authorization,
                    grabKey: true)
                .ExecuteInsertAsync();
            if (newId > 0)
            {
                trans.Commit();
                // The new key is written onto the caller's object, but the value returned is a
                // fresh read of the row by that key.
                authorization.Id = newId;
                return await db.AppAuthorizations
                    .Query("Id = @newId")
                    .Params(new { newId })
                    .FetchAsync();
            }
        }

        return null;
    }

    public static async ValueTask<bool> DeleteAsync(AppAuthorization authorization)
    {
        using var db = new DbCentre();
        // Matches on the authorization's Id alone and reports true when at least one row was
        // affected.
        return await db.AppAuthorizations.Delete(authorization, "Id = @Id").ExecuteAsync() > 0;
    }


    public static async IAsyncEnumerable<AppAuthorization> FindAsync(string subject,
        long appClientId,
        string status = null!,
        string type = null!,
        ImmutableArray<string> scopes = default)
    {
        using var db = new DbCentre();
        // Subject is always filtered, and each optional filter appends an "and" term. For example,
        // appClientId 5, status "valid" and an empty type give " subject = @subject and
        // appClientId = @appClientId and authStatus = @status".
        var whereClause = " subject = @subject";
        if (appClientId > 0)
        {
            whereClause += " and appClientId = @appClientId";
        }

        if (status.IsNotNullOrEmpty())
        {
            whereClause += " and authStatus = @status";
        }

        if (type.IsNotNullOrEmpty())
        {
            whereClause += " and [type] = @type";
        }

        var authorizationCollection = await db.AppAuthorizations
            .Query(whereClause)
            .Params(new { subject, appClientId, status, type, scopes })
            .FetchAsync<AppAuthorization, AppAuthorizationCollection>();
        // A null or empty result ends the sequence without yielding anything.
        if (authorizationCollection is not { Count: > 0 })
        {
            yield break;
        }

        foreach (var authorization in authorizationCollection)
        {
            yield return authorization;
        }
    }

    public static async IAsyncEnumerable<AppAuthorization> FindByApplicationIdAsync(long appClientId)
    {
        // A non-positive id yields an empty sequence without opening a connection.
        if (appClientId > 0)
        {
            using var db = new DbCentre();
            var authorizationCollection = await db.AppAuthorizations
                .Query("appClientId = @appClientId")
                .Params(new { appClientId })
                .FetchAsync<AppAuthorization, AppAuthorizationCollection>();
            {
                if (authorizationCollection is { Count: > 0 })
                {
                    foreach (var authorization in authorizationCollection)
                    {
                        yield return authorization;
                    }
                }
            }
        }
    }

    public static async ValueTask<AppAuthorization?> FindByIdAsync(long authorizationId)
    {
        // A non-positive id returns null without querying.
        if (authorizationId > 0)
        {
            using var db = new DbCentre();
            return await db.AppAuthorizations
                .Query("Id = @authorizationId")
                .Params(new { authorizationId })
                .FetchAsync();
        }

        return null;
    }

    public static async IAsyncEnumerable<AppAuthorization> FindBySubjectAsync(string subject)
    {
        // A null or empty subject yields nothing.
        if (subject.IsNotNullOrEmpty())
        {
            using var db = new DbCentre();
            var authorizationCollection = await db.AppAuthorizations
                .Query("subject = @subject")
                .Params(new { subject })
                .FetchAsync<AppAuthorization, AppAuthorizationCollection>();
            if (authorizationCollection is { Count: > 0 })
            {
                foreach (var authorization in authorizationCollection)
                {
                    yield return authorization;
                }
            }
        }
    }
}
