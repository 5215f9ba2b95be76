namespace TorroZo.Common.Sites;

public class OSiteProduct : BaseEntity
{
    public DateTime CreatedOnUtc { get; set; }
}

public class OSiteProductCollection : BaseEntityCollection<OSiteProduct>
{
}
