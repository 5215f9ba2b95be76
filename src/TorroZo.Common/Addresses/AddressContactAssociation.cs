namespace TorroZo.Common.Addresses;

// An owner of an address (table AddressOwners_Contacts), and whether it is the owner's default address.
public class AddressContactAssociation
{
    public long AddressId { get; set; }

    public long ContactId { get; set; }

    public bool IsDefault { get; set; }

    public bool IsDefaultBilling { get; set; }

    public bool IsDefaultShipping { get; set; }
}
