namespace TorroZo.Common.Sites;

// A product in the cart (or wish list) of a user, a cookie or a device fingerprint.
public class CartItem : BaseEntity
{
    public CartType CartType { get; set; }

    public long AccountId { get; set; }

    public long SiteId { get; set; }

    // null: a guest's item, bound to the user who signs in
    public long? UserId { get; set; }

    public Guid CookieId { get; set; }

    public string CartFingerprint { get; set; }

    public long ProductId { get; set; }

    public long ProductVariantId { get; set; }

    public decimal Quantity { get; set; }

    public long QuantityMeasureUnitId { get; set; }

    public string JsonAttributeValues { get; set; }
}

public class CartItemCollection : BaseEntityCollection<CartItem>
{
}

// The SQL deletes wish list items with cartType = 10.
public enum CartType
{
    Wishlist = 10
}
