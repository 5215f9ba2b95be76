/*
 * A message of a given type, tied to a template and a job, sent to recipients held in one string,
 * with its send state and response.
 */
namespace TorroZo.Common.Messaging;

public class TorroZoMessage : BaseEntity
{
    public TorroZoMessageType MessageType { get; set; }
    public long? CreatedByUserId { get; set; }
    public long AssociatedMessageTemplateId { get; set; }
    public long AssociatedJobId { get; set; }
    public string RecipientAddressesInString { get; set; }
    public bool IsSent { get; set; }
    public DateTime? SentOnUtc { get; set; }
    public string ResponseContent { get; set; }
}

public class TorroZoMessageCollection : BaseEntityCollection<TorroZoMessage>
{
}
