namespace TorroZo.Common.Marketing;

// A lead enrolled in a campaign (table Leads_Campaigns).
public class LeadCampaignAssociation : BaseEntity
{
    public long CampaignId { get; set; }

    public long LeadId { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}
