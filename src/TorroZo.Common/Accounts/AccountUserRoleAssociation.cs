/*
 * Links a user of an account to a custom role and a system role type, with a collection and paged
 * search terms by account and user.
 */
namespace TorroZo.Common.Accounts;

public class AccountUserRoleAssociation : BaseEntity
{
    public long AccountId { get; set; }
    public long UserId { get; set; }
    public long CustomRoleId { get; set; }
    /// <summary>
    /// Defaults to None, which is 0 and the enum's only member.
    /// </summary>
    public AccountUserRoleType SystemRoleType { get; set; }
}

public class AccountUserRoleAssociationCollection : BaseEntityCollection<AccountUserRoleAssociation>
{
}

public class AccountUserRoleAssociationQuery
{
    public long AccountId { get; set; }
    public long UserId { get; set; }
    public string Sort { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
}

public enum AccountUserRoleType
{
    None = 0
}
