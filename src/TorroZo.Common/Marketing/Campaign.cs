/*
 * An account's marketing campaign with a type, a currency and a budgeted cost, and a collection of
 * them. Paged, sorted search terms filter by ranges, users and enrolment. A separate result type
 * reports enrolment of contacts, customers, leads and targets, split into the ids that succeeded
 * and the ids that failed.
 */
namespace TorroZo.Common.Marketing;

public class Campaign : BaseEntity
{
    public long AccountId { get; set; }

    public string Name { get; set; }

    public long CampaignTypeId { get; set; }

    public long CampaignCurrencyId { get; set; }

    public decimal BudgetedCost { get; set; }
}

public class CampaignCollection : BaseEntityCollection<Campaign>
{
}

public class CampaignQuery
{
    public long AccountId { get; set; }

    public string NameKeywords { get; set; }

    public long CampaignCurrencyId { get; set; }

    public long CampaignTypeId { get; set; }

    /// <summary>
    /// Each From/To pair bounds a range; as plain decimals they default to 0, not null, unlike the
    /// nullable date bounds below.
    /// </summary>
    public decimal BudgetedCostFrom { get; set; }

    public decimal BudgetedCostTo { get; set; }

    public decimal ExpectedRevenueFrom { get; set; }

    public decimal ExpectedRevenueTo { get; set; }

    public decimal ExpectedResponseRateFrom { get; set; }

    public decimal ExpectedResponseRateTo { get; set; }

    public long CreatedByUserId { get; set; }

    public long ManagedByUserId { get; set; }

    /// <summary>
    /// Date bounds are nullable, so a caller can leave either end unset.
    /// </summary>
    public DateTime? StartedOnUtcFrom { get; set; }

    public DateTime? StartedOnUtcTo { get; set; }

    public DateTime? EndedOnUtcFrom { get; set; }

    public DateTime? EndedOnUtcTo { get; set; }

    // The campaigns that the contact, customer, lead or target is enrolled in.
    public long AssociatedContactId { get; set; }

    public long AssociatedCustomerId { get; set; }

    public long AssociatedLeadId { get; set; }

    public long AssociatedTargetId { get; set; }

    public string Sort { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }
}

// The ids that an enrolment in (or out of) a campaign succeeded and failed for.
public class CampaignAssociationResult
{
    public long CampaignId { get; set; }

    /// <summary>
    /// Arrays are null until set, so read each with a null check.
    /// </summary>
    public long[] SucceededContactIds { get; set; }

    public long[] FailedContactIds { get; set; }

    public long[] SucceededCustomerIds { get; set; }

    public long[] FailedCustomerIds { get; set; }

    public long[] SucceededLeadIds { get; set; }

    public long[] FailedLeadIds { get; set; }

    public long[] SucceededTargetIds { get; set; }

    public long[] FailedTargetIds { get; set; }

    public bool ExecutionCancelled { get; set; }
}
