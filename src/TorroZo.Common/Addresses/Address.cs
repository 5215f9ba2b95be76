/*
 * Holds an address with its location, contact details, three owner ids and default flags for each
 * kind, together with the cache index ids of a collection of addresses and the fields of an
 * address search. An address counts as owned only when HasAtLeastOneOwner finds an owner id above
 * 0.
 */
namespace TorroZo.Common.Addresses;

public class Address : BaseEntity
{
    public string Name { get; set; }

    public long CountryId { get; set; }

    public long AddressLocationId { get; set; }

    public string AddressLine1 { get; set; }

    public string ZipPostcode { get; set; }

    public string ContactFullName { get; set; }

    public string ContactPhoneNumber { get; set; }

    public long OwnerAccountId { get; set; }

    public long OwnerCustomerId { get; set; }

    public long OwnerContactId { get; set; }

    public bool IsBillingAddress { get; set; }

    public bool IsShippingAddress { get; set; }

    public bool IsPremiseAddress { get; set; }

    // A copy kept unchanged for an order or a quote, of the address StaticCopyOfAddressId.
    public bool IsStaticAddress { get; set; }

    public long StaticCopyOfAddressId { get; set; }

    // Whether to make it the default address (of each kind) of its contact, customer and account owners.
    public bool IsDefaultContactAddress { get; set; }

    public bool IsDefaultContactBillingAddress { get; set; }

    public bool IsDefaultContactShippingAddress { get; set; }

    public bool IsDefaultCustomerAddress { get; set; }

    public bool IsDefaultCustomerBillingAddress { get; set; }

    public bool IsDefaultCustomerShippingAddress { get; set; }

    public bool IsDefaultAccountAddress { get; set; }

    public bool IsDefaultAccountBillingAddress { get; set; }

    public bool IsDefaultAccountShippingAddress { get; set; }

    /// <summary>
    /// Ids of 0 or below count as no owner: OwnerAccountId 0, OwnerCustomerId 7 and OwnerContactId
    /// 0 give true, and all three at 0 give false.
    /// </summary>
    public bool HasAtLeastOneOwner() => OwnerAccountId > 0 || OwnerCustomerId > 0 || OwnerContactId > 0;
}

public class AddressCollection : BaseEntityCollection<Address>
{
    /// <summary>
    /// Customer 42 gives "customer_42". The prefixes keep a customer and a contact with the same
    /// number apart: contact 42 gives "contact_42".
    /// </summary>
    public static string GetAddressesByCustomerIndexId(long customerId) => $"customer_{customerId}";

    public static string GetAddressesByContactIndexId(long contactId) => $"contact_{contactId}";
}

public class AddressQuery
{
    public string NameKeywords { get; set; }

    public long OwnerAccountId { get; set; }

    public long OwnerCustomerId { get; set; }

    public long OwnerContactId { get; set; }

    // All the owners given must own the address, rather than any of them.
    public bool RequireMatchAllOwners { get; set; }

    public long CountryId { get; set; }

    public long AddressLocationId { get; set; }

    public EntityStatus? Status { get; set; }

    public bool AccountAddressOnly { get; set; }

    public bool CustomerAddressOnly { get; set; }

    public bool ContactAddressOnly { get; set; }

    public List<AddressPurpose> AddressPurposes { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }

    public bool SkipCache { get; set; }
}

/// <summary>
/// No numbers are given, so Billing is 0, Shipping 1 and Premise 2, in declaration order.
/// Reordering the members changes these numbers.
/// </summary>
public enum AddressPurpose
{
    Billing,
    Shipping,
    Premise
}
