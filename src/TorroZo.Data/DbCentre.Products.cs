/*
 * Adds to DbCentre the query objects for products and variants, attribute values, pictures,
 * categories, reviews, performance, feeds, measure units, stock, inventory locations, tier prices
 * and promoter links. Some properties pass a vw_ view name as their table name. Those read from
 * the view itself rather than pairing a table with a CustomSelectTableSource. Each property builds
 * a new query object on every read.
 */
using TorroZo.Common.Entities;
using TorroZo.Common.Inventory;
using TorroZo.Common.Products;
using TorroZo.Common.Reporting;
using TorroZo.Data.Entities;
using TorroZo.Data.Inventory;
using TorroZo.Data.Products;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data;

public partial class DbCentre
{
    public RestmeDbQuery<Product> Products => new(this, "Products");
    public ProductVariantDbQuery ProductVariants => new(this);
    public RestmeDbQuery<ProductVariantValueAssociation> EntityFieldValuesInProductVariants =>
        new(this, "EntityFieldValues_ProductVariant");
    /// <summary>
    /// The view name is given as the table, so every query here runs against
    /// vw_ProductAttributeValues. Pictures, feed items, product measure units and inventory
    /// locations below work the same way.
    /// </summary>
    public RestmeDbQuery<ProductAttributeValue> ProductAttributeValues => new(this, "vw_ProductAttributeValues");
    public RestmeDbQuery<EntityFieldGroupAssociation> EntityFieldGroupsInProductAttributes =>
        new(this, "EntityFieldGroups_ProductAttribute");
    public RestmeDbQuery<EntityFieldAssociation> EntityFieldsInProductAttributes =>
        new(this, "EntityFields_ProductAttribute");
    public RestmeDbQuery<ProductPicture> ProductPictures => new(this, "vw_ProductPictures");
    public RestmeDbQuery<ProductPictureFileItemAssociation> ProductPictureFileItems =>
        new(this, "FileItems_ProductPictures");
    public RestmeDbQuery<ProductCategory> ProductCategories => new(this, "ProductCategories");
    public RestmeDbQuery<ProductReview> ProductReviews => new(this, "ProductReviews");
    /// <summary>
    /// The property name is singular, but its table is ProductPerformances.
    /// </summary>
    public RestmeDbQuery<ProductPerformance> ProductPerformance => new(this, "ProductPerformances");
    public RestmeDbQuery<ProductGeneralFeedItem> ProductGeneralFeedItems => new(this, "vw_ProductGeneralFeedItems");
    public RestmeDbQuery<MeasureUnit> MeasureUnits => new(this, "MeasureUnits");
    public MeasureUnitInProductDbQuery MeasureUnitsInProducts => new(this);
    public RestmeDbQuery<ProductMeasureUnit> ProductMeasureUnits => new(this, "vw_ProductMeasureUnits");
    /// <summary>
    /// Stock and stock operation logs use their own query classes, which read vw_ProductStocks and
    /// vw_ProductStockOperationLogs.
    /// </summary>
    public ProductStockDbQuery ProductStock => new(this);
    public ProductStockOperationLogDbQuery ProductStockOperationLogs => new(this);
    public RestmeDbQuery<InventoryLocation> InventoryLocations => new(this, "vw_InventoryLocations");
    public RestmeDbQuery<EntityCategoryAssociation> EntityCategoryInventoryLocationAssociation =>
        new(this, "EntityCategories_InventoryLocation");
    public TierPriceDbQuery TierPrices => new(this);
    public RestmeDbQuery<TierPriceHistory> TierPriceHistories => new(this, "TierPriceHistories");
    public RestmeDbQuery<TierPriceGroup> TierPriceGroups => new(this, "TierPriceGroups");
    /// <summary>
    /// Promoter-to-product links are kept in the Products_Promoting table.
    /// </summary>
    public RestmeDbQuery<PromoterProductAssociation> PromoterProductAssociations => new(this, "Products_Promoting");
}
