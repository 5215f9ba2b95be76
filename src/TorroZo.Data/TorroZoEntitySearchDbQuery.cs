/*
 * Property bag for one entity search that carries both a string query with its order-by and
 * parameters and NEST Elasticsearch descriptors, query containers and sorts; it has no logic of
 * its own.
 */
using Nest;

namespace TorroZo.Data;

public class TorroZoEntitySearchDbQuery<T> where T : BaseEntity
{
    public string                         Query                 { get; set; }
    public SearchDescriptor<T>            EsSearchDescriptor    { get; set; }
    public QueryContainerDescriptor<T>    EsQueryDescriptor     { get; set; }
    public QueryContainer                 EsQueryContainer      { get; set; }
    public List<ISort>                    EsQuerySorts          { get; set; }
    public string                         OrderBy               { get; set; }
    public string                         SortRequiredColumns   { get; set; }
    public Dictionary<string, object>     LayeredResultFilters  { get; set; }
    public Dictionary<string, object>     ParamInput            { get; set; }
}
