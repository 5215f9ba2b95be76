/*
 * An account's own named role, a collection of them, and the paged, sorted search terms for
 * finding them by account and name.
 */
namespace TorroZo.Common.Accounts;

public class AccountCustomRole : BaseEntity
{
    public long AccountId { get; set; }
    public string Name { get; set; }
}

public class AccountCustomRoleCollection : BaseEntityCollection<AccountCustomRole>
{
}

public class AccountCustomRoleQuery
{
    public long AccountId { get; set; }
    public string NameKeywords { get; set; }
    public string Sort { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
}
