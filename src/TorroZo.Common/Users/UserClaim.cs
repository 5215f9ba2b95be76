/*
 * A claim of a user, tied to that user by UserId.
 */
namespace TorroZo.Common.Users;

public class UserClaim : BaseEntity
{
    public long UserId { get; set; }
}

public class UserClaimCollection : BaseEntityCollection<UserClaim>
{
}
