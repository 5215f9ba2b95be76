/*
 * Reads and creates AppToken rows through a DbCentre connection, looking them up by subject and
 * client, application id, authorization id, subject alone or row id. Each finder checks its key
 * first and, when the key is empty or not positive, yields no tokens or returns null without
 * opening a connection. The sequence finders await the whole AppTokenCollection before yielding
 * its first item. CreateToken inserts inside a transaction and returns the row as read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Common.Users;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Users;

public class AppTokenCommand
{
    public static async IAsyncEnumerable<AppToken> FindAsync(string subject, string clientId, string tokenStatus = null, AppTokenType? tokenType = null)
    {
        if (StringExtensions.IsNotNullOrEmpty(subject) &&
            StringExtensions.IsNotNullOrEmpty(clientId))
        {
            using var db = new DbCentre();
            // The client is matched by its clientId through a subquery on AppClients, not by the
            // token's own AppClientId column.
            var filter =
                $"subject = @subject and appClientId in (select id from AppClients where clientId=@clientId)";
            // Clauses are added only for values that are given. For example, tokenStatus "x" with
            // a null tokenType adds only the tokenStatus clause, and the unused tokenType
            // parameter is still passed.
            if(StringExtensions.IsNotNullOrEmpty(tokenStatus))
                filter += $" and tokenStatus = @tokenStatus";
            if (tokenType != null)
                filter += $"  and tokenType = @tokenType";
            // The full result is fetched before the first yield.
            foreach (var token in await db.AppTokens.Query(filter)
                .Params(new
                {
                    subject,
                    clientId,
                    tokenStatus,
                    tokenType
                }).FetchAsync<AppToken, AppTokenCollection>())
            {
                yield return token;
            }
        }
    }

    public static async IAsyncEnumerable<AppToken> FindByApplicationIdAsync(long appId)
    {
        if (appId > 0)
        {
            await using var db = new DbCentre();
            var tokens = await db.AppTokens.Query($"AppClientId = @appId")
                .Params(new { appId })
                .FetchAsync<AppToken, AppTokenCollection>();
            // A null or empty result ends the sequence with no items.
            if (tokens != null && tokens.Count() > 0)
            {
                foreach (var token in tokens)
                {
                    yield return token;
                }
            }
        }
    }

    public static async IAsyncEnumerable<AppToken> FindByAuthorizationIdAsync(long authorizationId)
    {
        if (authorizationId > 0)
        {
            await using var db = new DbCentre();
            var tokens = await db.AppTokens.Query("AuthorizationId = @authorizationId")
                .Params(new { authorizationId })
                .FetchAsync<AppToken, AppTokenCollection>();
            if (tokens != null && tokens.Count() > 0)
            {
                foreach (var token in tokens)
                {
                    yield return token;
                }
            }
        }
    }

    public static async ValueTask<AppToken> FindByIdAsync(long id)
    {
        if (id > 0)
        {
            using DbCentre db = new();
            // Uses the single-row FetchAsync overload.
            return await db.AppTokens.Query(" Id = @id").Params(new { id }).FetchAsync<AppToken>();
        }

        return null;
    }

    public static async IAsyncEnumerable<AppToken> FindBySubjectAsync(string subject)
    {
        if (StringExtensions.IsNotNullOrEmpty(subject))
        {
            await using var db = new DbCentre();
            var tokens = await db.AppTokens.Query("subject = @subject")
                .Params(new { subject })
                .FetchAsync<AppToken, AppTokenCollection>();
            if (tokens != null && tokens.Count() > 0)
            {
                foreach (var token in tokens)
                {
                    yield return token;
                }
            }
        }
    }

    public static async ValueTask<AppToken> CreateToken(AppToken token)
    {
        // A null token or an AppClientId that is not positive makes the comparison false, so the
        // method returns null.
        if (token?.AppClientId > 0)
        {
            using var db = new DbCentre();
            using var trans = await db.GetDbTransactionAsync();
            // grabKey: true makes the insert return the generated key.
            var newId = await db.AppTokens.Insert(token, grabKey: true).ExecuteInsertAsync();
            if (newId > 0)
            {
                // The id is set on the caller's object.
                token.Id = newId;
                // Commit happens only when a key came back; otherwise the transaction is disposed
                // uncommitted and null is returned.
                trans.Commit();
                // The caller gets the row as read back from the database, not the object it passed
                // in.
                return await db.AppTokens.Query("Id = @newId").Params(new { newId }).FetchAsync<AppToken>();
            }
        }

        return null;
    }
}
