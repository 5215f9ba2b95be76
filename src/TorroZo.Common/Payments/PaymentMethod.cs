/*
 * Links a vendor account's customer to a payment solution, with the typed collection.
 */
namespace TorroZo.Common.Payments;

public class PaymentMethod : BaseEntity
{
    public long VendorAccountId { get; set; }

    public long CustomerId { get; set; }

    public long PaymentSolutionId { get; set; }
}

public class PaymentMethodCollection : BaseEntityCollection<PaymentMethod>
{
}
