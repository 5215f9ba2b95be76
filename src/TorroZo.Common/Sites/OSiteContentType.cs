/*
 * Kinds of site content; Product is 0 and the rest count up in order.
 */
namespace TorroZo.Common.Sites;

public enum OSiteContentType
{
    Product,
    Page,
    Post,
    ProductCategory,
    EntityCategory,
    OnlineService,
    SiteProductCategory,
    PromotionProductCategory
}
