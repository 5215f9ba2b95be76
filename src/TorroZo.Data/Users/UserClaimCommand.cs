/*
 * Loads all claims stored for one user id into a UserClaimCollection, querying the database on
 * every call with no cache.
 */
#region Using

using TorroZo.Common.Users;
using TorroZo.Restme.Dapper;

#endregion

namespace TorroZo.Data.Users
{
    public class UserClaimCommand
    {
        public static async Task<UserClaimCollection> GetClaimsAsync(long id)
        {
            var claims = new UserClaimCollection();
            // A non-positive id returns an empty collection, not null.
            if (id <= 0) return claims;

            using (var db = new DbCentre())
            {
                var dbQuery = TorroZo.Restme.Dapper.QueryExtensions.Query<TorroZo.Common.Users.UserClaim>(db.UserClaims, "UserId = @UserId")
                    .Params(new
                    {
                        UserId = id
                    });
                claims = await TorroZo.Restme.Dapper.QueryExtensions.FetchAsync<TorroZo.Common.Users.UserClaim, TorroZo.Common.Users.UserClaimCollection>(dbQuery);
            }

            return claims;
        }
    }
}
