/*
 * Defines a promotion code with how often it has been used and its usage limit, plus the filter
 * for searching codes. The filter searches by promotion, site, sales channel, state, entity
 * status, name keywords or an explicit list of codes.
 */
namespace TorroZo.Common.Promotions;

public class PromotionCode : BaseEntity
{
    public long PromotionId { get; set; }

    public string Code { get; set; }

    // 0 or less: no limit.
    public int UsageLimit { get; set; }

    public int Usage { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}

public class PromotionCodeCollection : BaseEntityCollection<PromotionCode>
{
}

public class PromotionCodeFilter
{
    public long AccountId { get; set; }

    /// <summary>
    /// Sta and Status are separate filters: Sta takes a PromotionCodeSta state and Status an
    /// EntityStatus.
    /// </summary>
    public PromotionCodeSta Sta { get; set; }

    public long PromotionId { get; set; }

    public long SiteId { get; set; }

    public long SalesChannelId { get; set; }

    public List<string> PromotionCodes { get; set; }

    public string NameKeywords { get; set; }

    public EntityStatus Status { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }
}

// Which codes to read; the default reads them whatever their state.
public enum PromotionCodeSta
{
    Effective = 1
}
