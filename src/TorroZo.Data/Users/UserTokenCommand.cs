/*
 * Stores named tokens in the UserTokens table, each identified by the triple of user id, login
 * provider and name, and mirrors them in the platform index. Creating a token first purges expired
 * tokens and replaces any token with the same triple. Creates, updates and removals each commit
 * before they touch the index. Reads try the index and accept a cached token only if it belongs to
 * the user and has not expired; otherwise they query non-expired rows and cache the hit.
 * Fingerprint lookup searches by token value across all users and does not use the cache.
 */
#region Using

using TorroZo.Common.Users;
using TorroZo.Restme.Dapper;

#endregion

namespace TorroZo.Data.Users
{
    public static class UserTokenCommand
    {
        #region Fetch Tokens

        public static async Task<UserToken> CreateUserTokenAsync(UserToken token)
        {
            // A token needs a positive UserId, a provider and a name. Its ExpiresOnUtc must either
            // not be a valid SQL datetime or lie in the future, so an already expired token is
            // rejected.
            if (token?.UserId > 0 &&
                token.LoginProvider.IsNotNullOrEmpty() &&
                token.Name.IsNotNullOrEmpty() &&
                (!token.ExpiresOnUtc.IsValidSqlDateTime() ||
                 token.ExpiresOnUtc > DateTime.UtcNow))
            {
                using (var db = new DbCentre())
                using (var transaction = await db.GetDbTransactionAsync())
                {
                    // Before inserting, deletes every token whose expiry has passed, for all
                    // users, plus any existing token with the same user, provider and name, so the
                    // insert replaces it. A null expiry counts as now, which is never earlier than
                    // now, so tokens without an expiry are kept.
                    var deleteDbQuery =
                        TorroZo.Restme.Dapper.QueryExtensions
                            .FullQuery<UserToken>(db.UserTokens, $@"delete from UserTokens 
                                where ISNULL(ExpiresOnUtc, SysUtcDatetime()) < SysUtcDatetime()
                                    or (UserId = @userId and LoginProvider = @loginProvider and name = @name)")
                            .Params(new { userId = token.UserId, loginProvider = token.LoginProvider, name = token.Name });

                    // Zero deleted rows is acceptable here, hence the check for >= 0 rather than >
                    // 0.
                    if (await TorroZo.Restme.Dapper.QueryExtensions.ExecuteAsync(deleteDbQuery) >= 0)
                    {
                        var dbQuery = TorroZo.Restme.Dapper.QueryExtensions.Insert<TorroZo.Common.Users.UserToken, UserToken>(db.UserTokens, token);

                        // The new key is written into token.Id before the check, so the returned
                        // object carries it.
                        if ((token.Id = await TorroZo.Restme.Dapper.QueryExtensions.ExecuteInsertAsync(dbQuery)) > 0)
                        {
                            transaction.Commit();
                            // Indexed only after commit, so a token is cached only once its row is
                            // committed.
                            await PlatformIndex.IndexItAsync(token);
                            return token;
                        }
                    }
                }
            }

            return null;
        }

        public static async Task<UserToken> UpdateUserTokenAsync(UserToken token)
        {
            // Unlike creation, expiry is not checked here. The passed-in object is indexed and
            // returned as given rather than reread.
            if (token?.Id > 0 &&
                token.UserId > 0 &&
                token.LoginProvider.IsNotNullOrEmpty() &&
                token.Name.IsNotNullOrEmpty())
            {
                using (var db = new DbCentre())
                using (var transaction = await db.GetDbTransactionAsync())
                {
                    var dbQuery = TorroZo.Restme.Dapper.QueryExtensions.Update<TorroZo.Common.Users.UserToken, UserToken>(db.UserTokens, token, "Id = @Id");
                    if (await TorroZo.Restme.Dapper.QueryExtensions.ExecuteAsync(dbQuery) > 0)
                    {
                        transaction.Commit();
                        await PlatformIndex.IndexItAsync(token);
                        return token;
                    }
                }
            }

            return null;
        }

        public static async Task<bool> RemoveTokenAsync(long userId, string loginProvider, string name)
        {
            if (userId > 0 && loginProvider.IsNotNullOrEmpty() && name.IsNotNullOrEmpty())
                using (var db = new DbCentre())
                using (var transaction = await db.GetDbTransactionAsync())
                {
                    // Deletes by the same triple that identifies a token. The index entry is then
                    // removed through a UserToken built from that triple, the same way the reader
                    // builds its lookup key.
                    var dbQuery = TorroZo.Restme.Dapper.QueryExtensions.Delete<TorroZo.Common.Users.UserToken>(db.UserTokens, "UserId = @userId and loginProvider=@loginProvider and name=@name")
                        .Params(new
                        {
                            userId,
                            loginProvider,
                            name
                        });
                    // If no row matched, false is returned and the index is left untouched.
                    if (await TorroZo.Restme.Dapper.QueryExtensions.ExecuteAsync(dbQuery) > 0)
                    {
                        transaction.Commit();
                        await PlatformIndex.IndexDeleteAsync<UserToken>(new UserToken(userId, loginProvider, name));
                        return true;
                    }
                }

            return false;
        }

        public static async Task<UserToken> GetUserTokenObjectAsync(long userId, string provider, string name,
            bool skipCache = false)
        {
            // A missing provider or name, or a non-positive user id, returns null.
            if (provider.IsNotNullOrEmpty()
                && name.IsNotNullOrEmpty()
                && userId > 0)
            {
                UserToken userToken;
                if (!skipCache)
                {
                    userToken =
                        await PlatformIndex.GetFromIndexAsync<UserToken>(
                            new UserToken(userId, provider, name).SearchIndexId);
                    // A cached token counts only if it belongs to this user and its expiry is null
                    // or not yet past; otherwise the database is queried.
                    if (userToken?.UserId == userId &&
                        (userToken.ExpiresOnUtc == null || userToken.ExpiresOnUtc >= DateTime.UtcNow)) return userToken;
                }

                using (var db = new DbCentre())
                {
                    // The SQL applies the same expiry rule, treating a null expiresOnUtc as never
                    // expiring.
                    var dbQuery =
                        TorroZo.Restme.Dapper.QueryExtensions.Query<TorroZo.Common.Users.UserToken>(db.UserTokens,
                                "loginProvider = @provider and name = @name and userId = @userId and ISNULL(expiresOnUtc, sysUtcDateTime()) >= sysUtcDatetime()")
                            .Params(new
                            {
                                provider,
                                name,
                                userId
                            });
                    userToken = await TorroZo.Restme.Dapper.QueryExtensions.FetchAsync<TorroZo.Common.Users.UserToken>(dbQuery);
                    // skipCache also suppresses writing the result back to the index.
                    if (!skipCache)
                        if (userToken?.UserId == userId)
                            await PlatformIndex.IndexItAsync(userToken);
                    return userToken;
                }
            }

            return null;
        }

        public static async Task<string> GetUserTokenAsync(long userId, string provider, string name)
        {
            // Uses the cache-first lookup and returns only the token's Value, or null when no
            // token is found.
            var userToken = await GetUserTokenObjectAsync(userId, provider, name);
            return userToken?.Value;
        }

        public static async Task<UserToken> GetFingerprintTokenAsync(string provider, string deviceFingerprint)
        {
            // Matches on provider and token value only, so the token can belong to any user.
            // Expired tokens are excluded, and the index is not consulted.
            if (provider.IsNotNullOrEmpty()
                && deviceFingerprint.IsNotNullOrEmpty())
            {
                using (var db = new DbCentre())
                {
                    var dbQuery =
                        TorroZo.Restme.Dapper.QueryExtensions.Query<TorroZo.Common.Users.UserToken>(db.UserTokens,
                            @"loginProvider = @provider
                                        and ISNULL(expiresOnUtc, sysUtcDatetime()) >= sysUtcDatetime()
                                        and value=@deviceFingerprint").Params(new
                        {
                            provider,
                            deviceFingerprint
                        });
                    return await TorroZo.Restme.Dapper.QueryExtensions.FetchAsync<TorroZo.Common.Users.UserToken>(dbQuery);
                }
            }

            return null;
        }

        #endregion
    }
}
