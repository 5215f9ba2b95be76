namespace TorroZo.Common.Messaging;

// A mail message as the mail courier keeps it in its search indexes (oemails_quarantine, oemails_drop, oemails_out).
public class TorroZoMailMessageCourier : BaseEntity
{
    public MxDeliveryRecord MxDeliveryRecord { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public class TorroZoMailMessageCourierCollection : BaseEntityCollection<TorroZoMailMessageCourier>
{
}

public class MxDeliveryRecord
{
    public List<string> MatchedRecipients { get; set; }
}
