/*
 * Base of every stored entity: an id, a status and search index hooks, plus a list type that
 * carries a total record count beside the page it holds.
 */
namespace TorroZo;

public class BaseEntity
{
    public virtual long Id { get; set; }

    public EntityStatus Status { get; set; }

    public virtual string SearchIndexId => Id.ToString();

    public virtual bool SearchIndexAllowed => true;
}

public class BaseEntityCollection<T> : List<T> where T : BaseEntity
{
    public long TotalRecordsCount { get; set; }

    public string BaseEntityTypeName => typeof(T).Name;

    public bool SearchIndexAllowed => true;
}

public static class BaseEntityCollectionExtensions
{
    /// <summary>
    /// TotalRecordsCount is given apart from the items, so a page of 20 items can carry a total of
    /// 135; skipNulls drops null items before adding.
    /// </summary>
    public static TC ToBaseEntityCollection<T, TC>(this IEnumerable<T> items, long totalRecordsCount,
        bool skipNulls = false) where T : BaseEntity where TC : BaseEntityCollection<T>, new()
    {
        var collection = new TC { TotalRecordsCount = totalRecordsCount };
        collection.AddRange(skipNulls ? items.Where(item => item != null) : items);
        return collection;
    }
}
