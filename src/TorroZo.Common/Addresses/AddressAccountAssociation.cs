namespace TorroZo.Common.Addresses;

// An owner of an address (table AddressOwners_Accounts), and whether it is the owner's default address.
public class AddressAccountAssociation
{
    public long AddressId { get; set; }

    public long AccountId { get; set; }

    public bool IsDefault { get; set; }

    public bool IsDefaultBilling { get; set; }

    public bool IsDefaultShipping { get; set; }
}
