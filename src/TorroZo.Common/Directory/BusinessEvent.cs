namespace TorroZo.Common.Directory;

// A task or a calendar event of an account.
public class BusinessEvent : BaseEntity
{
    public long OwnerAccountId { get; set; }

    public string Name { get; set; }

    public BusinessEventType EventType { get; set; }

    public DateTime? StartOnUtc { get; set; }

    public DateTime? EndOnUtc { get; set; }

    public int FreeBusyStatus { get; set; }

    public bool IsCompleted { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public long AssociatedTargetId { get; set; }

    public long AssociatedLeadId { get; set; }
}

public class BusinessEventCollection : BaseEntityCollection<BusinessEvent>
{
}

public class BusinessEventQuery
{
    public long OwnerAccountId { get; set; }

    public string NameKeywords { get; set; }

    public BusinessEventType? EventType { get; set; }

    public int? FreeBusyStatus { get; set; }

    public DateTime? StartOnUtcFrom { get; set; }

    public DateTime? StartOnUtcTo { get; set; }

    public bool? IsCompleted { get; set; }

    public BusinessEventAssociationData AssociationData { get; set; }

    public string Sort { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }
}

// The target or lead whose events are searched.
public class BusinessEventAssociationData
{
    public long TargetId { get; set; }

    public long LeadId { get; set; }
}

public enum BusinessEventType
{
    Task,
    Event
}

// The target that an event is about (table Business_Events_Targets).
public class BusinessEventTargetAssociation
{
    public long EventId { get; set; }

    public long TargetId { get; set; }
}

// The lead that an event is about (table Business_Events_Leads).
public class BusinessEventLeadAssociation
{
    public long EventId { get; set; }

    public long LeadId { get; set; }
}
