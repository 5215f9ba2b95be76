/*
 * Holds a root domain name as an entity, with a collection type for lists of them.
 */
namespace TorroZo.Common.Sites;

public class DomainName : BaseEntity
{
    public string RootDomainName { get; set; }
}

public class DomainNameCollection : BaseEntityCollection<DomainName>
{
}
