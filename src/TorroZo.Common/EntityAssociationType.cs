namespace TorroZo.Common;

// How a contact is tied to an account, a customer or a user; the association tables store the number
// (queries compare Contact with 0 and Customer with 10).
public enum EntityAssociationType
{
    Contact = 0,
    Customer = 10,
    AccountContact = 20,
    CustomerContact = 30,
    AssociatedPrimaryContactCustomer = 40,
    /// <summary>
    /// Account lookups by user follow contact-user links of this type.
    /// </summary>
    Creator = 50,
    Other = 90
}
