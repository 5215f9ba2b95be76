/*
 * Holds a contact of an owner account with name, email and phone numbers, the account and customer
 * it is linked to, whether it is that customer's primary contact, the user it is assigned to, and
 * when it was created and last updated.
 */
namespace TorroZo.Common.Users;

public class Contact : BaseEntity
{
    public long OwnerAccountId { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string PrimaryEmail { get; set; }
    public string HomePhoneNumber { get; set; }
    public string WorkPhoneNumber { get; set; }
    public string MobilePhoneNumber { get; set; }
    public long AssociatedAccountId { get; set; }
    public long AssociatedCustomerId { get; set; }
    public string AssociatedCustomerName { get; set; }
    public bool IsCustomerPrimaryContact { get; set; }
    public long AssignedToUserId { get; set; }
    public long AssignedToUserContactId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? LastUpdatedOnUtc { get; set; }
}

public class ContactCollection : BaseEntityCollection<Contact>
{
}
