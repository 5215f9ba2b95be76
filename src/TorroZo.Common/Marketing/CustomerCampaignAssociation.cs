namespace TorroZo.Common.Marketing;

// A customer enrolled in a campaign (table Customers_Campaigns).
public class CustomerCampaignAssociation : BaseEntity
{
    public long CampaignId { get; set; }

    public long CustomerId { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}
