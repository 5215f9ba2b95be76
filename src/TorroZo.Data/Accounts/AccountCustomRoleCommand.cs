/*
 * Creates, edits, soft-deletes and lists custom roles that belong to an account. Each write runs
 * inside a transaction on its own DbCentre and calls Validate first. It commits only when the
 * statement reports a new key or the expected row count, then re-reads the role through
 * GetAccountCustomRoleAsync. Deletion only sets the status to Deleted. The list query filters by
 * account and status and pages the result. It orders by a caller-supplied sort only after
 * IsSortableOrderBy has checked that sort against the role's property names.
 */
using TorroZo.Common;
using TorroZo.Common.Accounts;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Accounts;

public class AccountCustomRoleCommand
{
    /// <summary>
    /// Throws TorroZoDbException for a null model or an empty Name.
    /// </summary>
    static void Validate(AccountCustomRole model, DbCentre db)
    {
        if (model is null)
        {
            throw new TorroZoDbException("The model is null");
        }

        if (String.IsNullOrEmpty(model.Name))
        {
            throw new TorroZoDbException("Name is required.");
        }
    }

    public static async Task<AccountCustomRole?> CreateNewAccountCustomRoleAsync(AccountCustomRole model)
    {
        using (var db = new DbCentre())
        {
            using (var trans = await db.GetDbTransactionAsync())
            {
                Validate(model, db);
                // Every new role starts Active, whatever status was passed in.
                model.Status = EntityStatus.Active;
                long id = await db
                    .AccountCustomRoles
                    .Insert(model, grabKey: true)
                    .ExecuteInsertAsync();
                if (id > 0)
                {
                    trans.Commit();
                    // The new key is copied onto the caller's model as well as used for the
                    // re-read.
                    model.Id = id;
                    return await GetAccountCustomRoleAsync(id);
                }
                else
                {
                    // On a non-positive key the transaction is disposed without a commit.
                    return null;
                }
            }
        }
    }

    public static async Task<AccountCustomRole?> UpdateAccountCustomRoleAsync(AccountCustomRole AccountCustomRole)
    {
        // Id, AccountId and Name must all be set; otherwise null is returned with no database
        // work.
        if (AccountCustomRole?.Id > 0 && AccountCustomRole.AccountId > 0 && AccountCustomRole.Name.IsNotNullOrEmpty())
        {
            using (var db = new DbCentre())
            {
                using (var trans = await db.GetDbTransactionAsync())
                {
                    Validate(AccountCustomRole, db);
                    var storedRole = await db.AccountCustomRoles
                        .Query("Id=@Id", new { AccountCustomRole.Id })
                        .FetchAsync<AccountCustomRole>();
                    // An Unknown status is replaced by the stored one, so the update keeps the
                    // row's current status.
                    if (AccountCustomRole.Status == EntityStatus.Unknown)
                    {
                        AccountCustomRole.Status = storedRole.Status;
                    }

                    int ret = await db
                        .AccountCustomRoles
                        .Update(AccountCustomRole, "Id = @Id")
                        .ExecuteAsync();

                    // The commit happens only if a row changed, then the role is re-read by Id.
                    if (ret > 0)
                    {
                        trans.Commit();
                        return await GetAccountCustomRoleAsync(AccountCustomRole.Id);
                    }
                }
            }
        }

        return null;
    }

    public static async Task<AccountCustomRole?> GetAccountCustomRoleAsync(long id)
    {
        if (id > 0)
        {
            using (var db = new DbCentre())
            {
                return await db
                    .AccountCustomRoles
                    .Query($"Id = @id", new { id })
                    .FetchAsync<AccountCustomRole>();
            }
        }

        return null;
    }

    public static async Task<AccountCustomRoleCollection?> GetAccountCustomRolesAsync(AccountCustomRoleQuery sea)
    {
        using (var db = new DbCentre())
        {
            var filterString = " AccountId = @AccountId";
            // Rows with status 20 are left out of every listing.
            filterString += " and Status <> 20";
            if (sea.NameKeywords.IsNotNullOrEmpty())
            {
                // The keyword is bound as a parameter and wrapped in % on the SQL side, giving a
                // substring match anywhere in Name.
                filterString += " and (Name like '%'+@NameKeywords+'%')";
            }


            var query = db
                .AccountCustomRoles
                .Query(filterString)
                .Params(sea);
            // The sort text goes into ORDER BY as written, so it is used only when every part
            // passes IsSortableOrderBy. An empty or rejected value becomes "Id desc", which is
            // also written back onto sea.
            if (sea.Sort.IsNullOrEmpty() || !IsSortableOrderBy(sea.Sort!))
            {
                sea.Sort = "Id desc";
            }

            return await query
                .Paginated(sea.PageIndex, sea.PageSize, sea.Sort)
                .FetchAsync<AccountCustomRole, AccountCustomRoleCollection>();
        }
    }


    /// <summary>
    /// Splits the sort on commas. Each part must be one or two whitespace-separated tokens: first a
    /// property name of AccountCustomRole (brackets stripped, any case), then an optional asc or
    /// desc. For example, "[Name] desc, Id" passes. "Name desc x" fails on token count, "Name; x"
    /// fails the column check, and "Name,," fails on an empty part.
    /// </summary>
    private static bool IsSortableOrderBy(string sort)
    {
        var columns = typeof(AccountCustomRole).GetProperties().Select(p => p.Name).ToList();
        foreach (var part in sort.Split(','))
        {
            var tokens = part.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 1 || tokens.Length > 2)
            {
                return false;
            }

            if (!columns.Contains(tokens[0].Trim('[', ']'), StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }

            if (tokens.Length == 2 &&
                !tokens[1].Equals("asc", StringComparison.OrdinalIgnoreCase) &&
                !tokens[1].Equals("desc", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    public static async Task<bool> DeleteAccountCustomRoleAsync(long id)
    {
        if (id > 0)
        {
            using (var db = new DbCentre())
            {
                using (var trans = await db.GetDbTransactionAsync())
                {
                    // This is a soft delete: the row stays and only its status changes, so
                    // GetAccountCustomRoleAsync can still load it by Id.
                    var ret = await db
                        .AccountCustomRoles
                        .FullQuery(@"update TorroZoAccounts_CustomUserRoles set status = @status where Id = @id")
                        .Params(new { status = EntityStatus.Deleted, id })
                        .ExecuteAsync();
                    // The commit happens only when exactly one row changed; otherwise false is
                    // returned with nothing committed.
                    if (ret == 1)
                    {
                        trans.Commit();
                        return true;
                    }
                }
            }
        }

        return false;
    }
}
