/*
 * A prospect of an account with do-not-call and do-not-email requests and the lead it became, a
 * collection of them, and paged, sorted search terms with optional flags.
 */
namespace TorroZo.Common.Marketing;

// A prospect, that becomes a lead when converted.
public class Target : BaseEntity
{
    public long OwnerAccountId { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// Each request flag has a nullable time beside it; nothing in this type keeps the two in step.
    /// </summary>
    public bool DoNotCallRequestedByRecipient { get; set; }

    public DateTime? DoNotCallRequestedByRecipientOnUtc { get; set; }

    public bool DoNotEmailRequestedByRecipient { get; set; }

    public DateTime? DoNotEmailRequestedByRecipientOnUtc { get; set; }

    // The lead that the target was converted to.
    public long ConvertedLeadId { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}

public class TargetCollection : BaseEntityCollection<Target>
{
}

public class TargetQuery
{
    public long OwnerAccountId { get; set; }

    public long AssignedToUserId { get; set; }

    public bool AssignedToUserOnly { get; set; }

    public string NameKeywords { get; set; }

    /// <summary>
    /// IsConverted and the Has and Allow filters are bool?, so each can be left unset, which
    /// differs from false.
    /// </summary>
    public bool? IsConverted { get; set; }

    public bool? HasEmail { get; set; }

    public bool? HasMobile { get; set; }

    public bool? HasWorkPhone { get; set; }

    public bool? HasHomePhone { get; set; }

    public bool? AllowCalls { get; set; }

    public bool? AllowEmail { get; set; }

    public DateTime? CreatedOnUtcFrom { get; set; }

    public DateTime? CreatedOnUtcTo { get; set; }

    public long CampaignId { get; set; }

    public string Sort { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }
}
