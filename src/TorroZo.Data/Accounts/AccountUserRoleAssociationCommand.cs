/*
 * Static async methods that create, update, read, list and delete account user role associations,
 * each opening and disposing its own DbCentre. Writes run inside a transaction that is committed
 * only when the returned id or affected row count shows success. On failure they return null or
 * false and leave the transaction uncommitted. Create and update then re-read the row through
 * GetAccountUserRoleAssociationAsync, so callers get the stored state.
 */
using System.Threading.Tasks;
using TorroZo.Common.Accounts;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Accounts
{
    public class AccountUserRoleAssociationCommand
    {
        /// <summary>
        /// Throws TorroZoDbException when the model is null, before anything is written.
        /// </summary>
        private static void Validate(AccountUserRoleAssociation model, DbCentre db)
        {
            if (model is null)
            {
                throw new TorroZoDbException($"The model is null");
            }
        }

        public static async Task<AccountUserRoleAssociation> CreateNewAccountUserRoleAssociationAsync(AccountUserRoleAssociation model)
        {
            using var db = new DbCentre();
            using var trans = await db.GetDbTransactionAsync();
            Validate(model, db);

            // Any SystemRoleType the caller set is overwritten, so new associations always start
            // as None.
            model.SystemRoleType = AccountUserRoleType.None;
            var id = await db.AccountUserRoleAssociations.Insert(model, true).ExecuteInsertAsync();

            if (id > 0)
            {
                // The commit comes before the read-back because that read opens a separate
                // DbCentre.
                trans.Commit();
                model.Id = id;
                return await GetAccountUserRoleAssociationAsync(id);
            }

            // An id of zero or less means the insert failed.
            return null;
        }

        public static async Task<AccountUserRoleAssociation> UpdateAccountUserRoleAssociationAsync(AccountUserRoleAssociation AccountUserRoleAssociation)
        {
            // A null argument or an Id of zero or less makes this comparison false, so null is
            // returned without touching the database.
            if (AccountUserRoleAssociation?.Id > 0)
            {
                using var db = new DbCentre();
                using var trans = await db.GetDbTransactionAsync();
                Validate(AccountUserRoleAssociation, db);
                // @Id is bound from the model's own Id, and one or more changed rows counts as
                // success.
                if (await db.AccountUserRoleAssociations.Update(AccountUserRoleAssociation, "Id = @Id").ExecuteAsync() > 0)
                {
                    trans.Commit();
                    return await GetAccountUserRoleAssociationAsync(AccountUserRoleAssociation.Id);
                }
            }

            return null;
        }


        public static async Task<AccountUserRoleAssociation> GetAccountUserRoleAssociationAsync(long id)
        {
            // Ids of zero or less return null without running a query.
            if (id > 0)
            {
                using var db = new DbCentre();
                return await db.AccountUserRoleAssociations.Query("Id = @id").Params(new { id })
                               .FetchAsync<AccountUserRoleAssociation>();
            }

            return null;
        }

        public static async Task<AccountUserRoleAssociationCollection> GetAccountUserRoleAssociationsAsync(AccountUserRoleAssociationQuery sea)
        {
            using var db = new DbCentre();
            // AccountId is always filtered, but UserId only when positive. For example, AccountId
            // 5 with UserId 0 lists every association on account 5.
            var whereClauseString = $" AccountId = @AccountId";
            if (sea.UserId > 0)
            {
                whereClauseString += " and UserId = @UserId";
            }

            // Params binds @AccountId and @UserId from the search object's properties.
            var query = db.AccountUserRoleAssociations.Query(whereClauseString).Params(sea);

            // An empty sort is replaced on the caller's own object with descending Id.
            if (sea.Sort.IsNullOrEmpty())
            {
                sea.Sort = $"Id desc";
            }

            return await query.Paginated(sea.PageIndex, sea.PageSize, sea.Sort)
                                  .FetchAsync<AccountUserRoleAssociation, AccountUserRoleAssociationCollection>();
        }

        public static async Task<bool> DeleteAccountUserRoleAssociationAsync(long id)
        {
            if (id > 0)
            {
                using var db = new DbCentre();
                using var trans = await db.GetDbTransactionAsync();
                // Only exactly one deleted row counts as success and is committed.
                if (await db.AccountUserRoleAssociations.Delete("Id = @id")
                            .Params(new { id })
                            .ExecuteAsync() == 1)
                {
                    trans.Commit();
                    return true;
                }
            }

            return false;
        }

        public static async Task<bool> DeleteAccountUserRoleAssociationAsync(long userId, long customRoleId)
        {
            // Both ids must be positive. If the pair matches several rows, the count check fails,
            // nothing is committed and false is returned.
            if (userId > 0 && customRoleId > 0)
            {
                using var db = new DbCentre();
                using var trans = await db.GetDbTransactionAsync();
                if (await db.AccountUserRoleAssociations.Delete("UserId = @UserId and CustomRoleId=@CustomRoleId")
                            .Params(new { UserId = userId, CustomRoleId = customRoleId })
                            .ExecuteAsync() == 1)
                {
                    trans.Commit();
                    return true;
                }
            }

            return false;
        }
    }
}
