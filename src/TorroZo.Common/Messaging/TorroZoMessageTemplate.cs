/*
 * Defines a message template that belongs to an account and can also carry a site and a sales
 * channel. It also defines the paged query that finds templates by account, sender, message type,
 * entity status and name keywords, sorted by a free-text string.
 */
namespace TorroZo.Common.Messaging;

public class TorroZoMessageTemplate : BaseEntity
{
    public long AccountId { get; set; }
    /// <summary>
    /// Nullable, unlike AccountId, so a template may have no site; SalesChannelId is the same.
    /// </summary>
    public long? SiteId { get; set; }
    public long? SalesChannelId { get; set; }
    public string SystemDefinedActionId { get; set; }
    public long AssociatedWorkflowId { get; set; }
    public long AssociatedWorkflowTaskId { get; set; }
    public TorroZoMessageType MessageType { get; set; }
    public long MessageSenderId { get; set; }
    public string Name { get; set; }
    public string MessageTitle { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public class TorroZoMessageTemplateCollection : BaseEntityCollection<TorroZoMessageTemplate>
{
}

public class TorroZoMessageTemplateQuery
{
    public long AccountId { get; set; }
    public long MessageSenderId { get; set; }
    public TorroZoMessageType? MessageType { get; set; }
    public EntityStatus? Status { get; set; }
    public string NameKeywords { get; set; }
    public string Sort { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
}
