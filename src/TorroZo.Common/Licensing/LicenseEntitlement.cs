/*
 * A customer's entitlement to a license through an order item, with its trial, activation,
 * deactivation and renewal times.
 */
namespace TorroZo.Common.Licensing;

public class LicenseEntitlement : BaseEntity
{
    public long LicenseId { get; set; }
    public long CustomerId { get; set; }
    public long OwnerAccountId { get; set; }
    public long AssociatedProductId { get; set; }
    public long AssociatedProductVariantId { get; set; }
    public string LicenseSysIdentifier { get; set; }
    public long AssociatedOrderId { get; set; }
    public long AssociatedOrderItemId { get; set; }
    public DateTime LicenseCreatedOnUtc { get; set; }
    /// <summary>
    /// These times are nullable, unlike LicenseCreatedOnUtc, so each can be absent.
    /// </summary>
    public DateTime? LicenseTrialEndedOnUtc { get; set; }
    public DateTime? LicenseActivatedOnUtc { get; set; }
    public DateTime? LicenseDeactivatedOnUtc { get; set; }
    public DateTime? NextRenewalOnUtc { get; set; }
    public DateTime? LastRenewedOnUtc { get; set; }
}

public class LicenseEntitlementCollection : BaseEntityCollection<LicenseEntitlement>
{
}
