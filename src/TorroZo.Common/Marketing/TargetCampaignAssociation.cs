namespace TorroZo.Common.Marketing;

// A target enrolled in a campaign (table Targets_Campaigns).
public class TargetCampaignAssociation : BaseEntity
{
    public long CampaignId { get; set; }

    public long TargetId { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}
