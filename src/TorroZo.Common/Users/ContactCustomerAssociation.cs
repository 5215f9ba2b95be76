/*
 * Links a contact to a customer with the kind of association, a primary contact flag and its
 * creation time.
 */
namespace TorroZo.Common.Users;

public class ContactCustomerAssociation : BaseEntity
{
    public long ContactId { get; set; }
    public long CustomerId { get; set; }
    public EntityAssociationType EntityAssociationType { get; set; }
    public bool IsPrimaryContact { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public class ContactCustomerAssociationCollection : BaseEntityCollection<ContactCustomerAssociation>
{
}
