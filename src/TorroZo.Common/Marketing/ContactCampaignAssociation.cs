namespace TorroZo.Common.Marketing;

// A contact enrolled in a campaign (table Contacts_Campaigns).
public class ContactCampaignAssociation : BaseEntity
{
    public long CampaignId { get; set; }

    public long ContactId { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}
