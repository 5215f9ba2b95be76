/*
 * Links a contact to a user; the RestmeTable attribute maps it to the Contacts_Users table.
 */
namespace TorroZo.Common.Users;

[RestmeTable("Contacts_Users")]
public class ContactUserAssociation : BaseEntity
{
    public long ContactId { get; set; }
    public long UserId { get; set; }
    public EntityAssociationType EntityAssociationType { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
