/*
 * Links a contact to an account with the kind of association and its creation time.
 */
namespace TorroZo.Common.Users;

public class ContactAccountAssociation : BaseEntity
{
    public long ContactId { get; set; }
    public long AccountId { get; set; }
    public EntityAssociationType EntityAssociationType { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
