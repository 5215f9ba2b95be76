/*
 * Defines a condition a promotion places on a product or variant, a customer group, item quantity
 * ranges and order value ranges. The filter matches criteria against one order's item quantity and
 * value. The collection builds an index id for an account's criteria.
 */
namespace TorroZo.Common.Promotions;

public class PromotionCriterion : BaseEntity
{
    public long AccountId { get; set; }

    public long PromotionId { get; set; }

    public long AssociatedProductId { get; set; }

    public long AssociatedProductVariantId { get; set; }

    public long AssociatedCustomerGroupId { get; set; }

    public decimal MinimumItemQuantity { get; set; }

    public decimal MaximumItemQuantity { get; set; }

    public decimal MinimumOrderValue { get; set; }

    public decimal MaximumOrderValue { get; set; }
}

public class PromotionCriterionCollection : BaseEntityCollection<PromotionCriterion>
{
    /// <summary>
    /// Built from the account alone, so account 42 gives "account_42". ShippingMethodCollection and
    /// ShippingRateCollection build this same string for the same account.
    /// </summary>
    public static string GetAllCriteriaByAccountIndexId(long accountId) => $"account_{accountId}";
}

public class PromotionCriterionFilter
{
    public bool SkipCache { get; set; }

    public long AccountId { get; set; }

    public long PromotionId { get; set; }

    public long AssociatedProductId { get; set; }

    public long AssociatedProductVariantId { get; set; }

    public decimal ItemOrderQuantity { get; set; }

    public decimal OrderValue { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }
}
