/*
 * A platform user of an owner account, mapped to the Users table, keeping username and email each
 * beside a normalized field, plus a phone number and the ids of its sales channel and contact.
 */
namespace TorroZo.Common.Users;

[RestmeTable("Users")]
public class TorroZoUser : BaseEntity
{
    public long OwnerAccountId { get; set; }
    public string Username { get; set; }
    public string NormalizedUserName { get; set; }
    public string Email { get; set; }
    public string NormalizedEmail { get; set; }
    public string PhoneNumber { get; set; }
    public long AssociatedSalesChannelId { get; set; }
    public long AssociatedContactId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public class TorroZoUserCollection : BaseEntityCollection<TorroZoUser>
{
}
