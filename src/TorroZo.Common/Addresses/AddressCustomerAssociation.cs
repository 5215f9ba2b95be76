namespace TorroZo.Common.Addresses;

// An owner of an address (table AddressOwners_Customers), and whether it is the owner's default address.
public class AddressCustomerAssociation
{
    public long AddressId { get; set; }

    public long CustomerId { get; set; }

    public bool IsDefault { get; set; }

    public bool IsDefaultBilling { get; set; }

    public bool IsDefaultShipping { get; set; }
}
