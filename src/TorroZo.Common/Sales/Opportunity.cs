/*
 * Defines an account's named sales opportunity and the paged query for opportunities. The query
 * filters by name keywords and by a stage id that Opportunity itself does not carry.
 */
namespace TorroZo.Common.Sales;

public class Opportunity : BaseEntity
{
    public long AccountId { get; set; }

    public string Name { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}

public class OpportunityCollection : BaseEntityCollection<Opportunity>
{
}

public class OpportunityQuery
{
    public long AccountId { get; set; }

    public string NameKeywords { get; set; }

    public long OpportunityStageId { get; set; }

    public string Sort { get; set; }

    public int PageIndex { get; set; }

    public int PageSize { get; set; }
}
