using TorroZo.Restme.Dapper.Common;

namespace TorroZo.Common.Payments;

public class PaymentTransaction : BaseEntity
{
    public long AccountId { get; set; }

    public long CustomerId { get; set; }

    public long SalesOrderId { get; set; }

    public long CurrencyId { get; set; }

    public long PaymentMethodId { get; set; }

    public long PaymentSolutionId { get; set; }

    public PaymentStatus PaymentStatus { get; set; }

    // Set by the database when the transaction is stored.
    [RestmeDbColumn(RestmeDbColumnType.ReadOnly)]
    public DateTime CreatedOnUtc { get; set; }

    public DateTime? UpdatedOnUtc { get; set; }
}

public class PaymentTransactionCollection : BaseEntityCollection<PaymentTransaction>
{
}

// Stored as a number; the commands filter on it by value and name none of its values.
public enum PaymentStatus
{
}
