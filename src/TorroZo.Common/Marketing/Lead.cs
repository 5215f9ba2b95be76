/*
 * A lead of an account, with its source, website, an opportunity amount and currency, and
 * do-not-call and do-not-email requests with their times. A collection holds leads, and paged,
 * sorted search terms filter them by dates, user, contact details, requests and campaign.
 */
namespace TorroZo.Common.Marketing;

public class Lead : BaseEntity
{
    public long OwnerAccountId { get; set; }

    public string Name { get; set; }

    public long LeadSourceId { get; set; }

    public string LeadSourceDescription { get; set; }

    public string Website { get; set; }

    public string OpportunityName { get; set; }

    public decimal OpportunityAmount { get; set; }

    public long OpportunityCurrencyId { get; set; }

    /// <summary>
    /// Each request flag has a nullable time beside it; the flag and its time are separate fields,
    /// and nothing in this type keeps them in step.
    /// </summary>
    public bool DoNotCallRequestedByRecipient { get; set; }

    public DateTime? DoNotCallRequestedByRecipientOnUtc { get; set; }

    public bool DoNotEmailRequestedByRecipient { get; set; }

    public DateTime? DoNotEmailRequestedByRecipientOnUtc { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

public class LeadCollection : BaseEntityCollection<Lead>
{
}

public class LeadQuery
{
    public long OwnerAccountId { get; set; }

    public string NameKeywords { get; set; }

    public DateTime? CreatedOnUtcFrom { get; set; }

    public DateTime? CreatedOnUtcTo { get; set; }

    public long LeadSourceId { get; set; }

    public long AssignedToUserId { get; set; }

    public DateTime? BirthDateFrom { get; set; }

    public DateTime? BirthDateTo { get; set; }

    /// <summary>
    /// bool? lets a caller give no value, which differs from false; the date bounds are nullable in
    /// the same way.
    /// </summary>
    public bool? DoNotCall { get; set; }

    public bool? DoNotEmail { get; set; }

    public string Email { get; set; }

    public string PhoneNumber { get; set; }

    public long CampaignId { get; set; }

    public string Sort { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }
}
