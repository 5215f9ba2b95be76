namespace TorroZo.Common.Customers;

public class Customer : BaseEntity
{
    public long OwnerAccountId { get; set; }

    public string Name { get; set; }

    public CustomerBusinessType BusinessType { get; set; }

    public long CountryId { get; set; }

    public long AssociatedSalesChannelId { get; set; }

    public string BusinessTaxNumber { get; set; }

    public string PrimaryEmail { get; set; }

    public string OfficePhone { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    // The customer groups (id, name) that the customer is in.
    public List<KeyValuePair<long, string>> CustomerGroups { get; set; }
}

public class CustomerCollection : BaseEntityCollection<Customer>
{
}

public class CustomerQuery
{
    public long OwnerAccountId { get; set; }

    public string NameKeywords { get; set; }

    public EntityStatus? Status { get; set; }

    public DateTime? CreatedOnUtcFrom { get; set; }

    public DateTime? CreatedOnUtcTo { get; set; }

    public long[] CustomerGroupIds { get; set; }

    public bool IncludeSystemGeneratedCustomers { get; set; }

    public string Sort { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }

    public bool SkipCache { get; set; }

    public bool SkipFillCustomerDetails { get; set; }
}

// The database stores the business type as a number: the searches leave out 98 (the account's own customer).
public enum CustomerBusinessType
{
    Other = 0,
    SelfCustomer = 98
}
