-- Variants with the account of their product; a variant's sku and barcode are its own.
create view vw_ProductVariants as
select pv.*,
       p.AccountId,
       pv.VariantSku     as Sku,
       pv.VariantBarcode as Barcode
from ProductVariants pv
         join Products p on p.Id = pv.ProductId;

-- The values of a product's attributes (entity fields), one row per variant that has the value (none: a
-- null variant), with the status of the field, the product and the variant.
create view vw_ProductAttributeValues as
select v.*,
       f.Status   as EntityFieldStatus,
       p.Id       as ProductId,
       p.AccountId,
       p.Status   as ProductStatus,
       pv.Id      as ProductVariantId,
       pv.Status  as ProductVariantStatus
from EntityFieldValues v
         join EntityFields f on f.Id = v.EntityFieldId
         join EntityFields_ProductAttribute pa on pa.EntityFieldId = f.Id
         join Products p on p.Id = pa.EntityId
         left join EntityFieldValues_ProductVariant vv on vv.EntityFieldValueId = v.Id
         left join ProductVariants pv on pv.Id = vv.EntityId and pv.ProductId = p.Id;

-- The pictures (file items) of products and variants; a product's own picture has a null variant.
create view vw_ProductPictures as
select f.*,
       pp.FileItemId,
       pp.ProductId,
       nullif(pp.ProductVariantId, 0) as ProductVariantId,
       nullif(pp.ProductVariantId, 0) as VariantId,
       pp.SortOrder,
       pp.IsDefaultPicture,
       p.Status                       as ProductStatus,
       pv.Status                      as ProductVariantStatus
from FileItems_ProductPictures pp
         join FileItems f on f.Id = pp.FileItemId
         join Products p on p.Id = pp.ProductId
         left join ProductVariants pv on pv.Id = pp.ProductVariantId;

-- Each category (Id) with each of its ancestors (ParentId). A ParentId of 0 means no parent.
create view ProductCategories_Flat as
with recursive hierarchy (Id, ParentId) as
(
    select c.Id, c.ParentId
    from ProductCategories c
    where c.ParentId > 0
    union
    select h.Id, p.ParentId
    from hierarchy h
             join ProductCategories p on p.Id = h.ParentId
    where p.ParentId > 0
)
select Id, ParentId
from hierarchy;

-- Called after a category moves. ProductCategories_Flat is computed when read, so there is no stored
-- hierarchy to clean.
create procedure sp_CleanProductCategoryFlatHierarchy(categoryid bigint)
    language plpgsql as
$$
begin
end
$$;

-- The measure units of products (Id is the measure unit's).
create view vw_ProductMeasureUnits as
select mu.*,
       mip.ProductId,
       mip.MeasureUnitId,
       mip.IsBaseUnit,
       mip.VolumeToBaseUnit
from MeasureUnitsInProducts mip
         join MeasureUnits mu on mu.Id = mip.MeasureUnitId;

-- Stocks with the account of their product, the name of their location, their volume in the product's
-- base unit and that base unit.
create view vw_ProductStocks as
select s.*,
       p.AccountId,
       l.Name                                        as InventoryLocationName,
       s.Volume * isnull(mip.VolumeToBaseUnit, 1)    as VolumeToBaseUnit,
       bu.MeasureUnitId                              as BaseMeasureUnitId
from ProductStocks s
         join Products p on p.Id = s.ProductId
         left join EntityCategories l on l.Id = s.InventoryLocationId
         left join MeasureUnitsInProducts mip
                   on mip.ProductId = s.ProductId and mip.MeasureUnitId = s.StockMeasurementUnitId
         left join MeasureUnitsInProducts bu on bu.ProductId = s.ProductId and bu.IsBaseUnit;

-- Stock operations with the product, variant, location and account of their stock.
create view vw_ProductStockOperationLogs as
select o.*,
       s.ProductId,
       s.ProductVariantId,
       s.InventoryLocationId,
       p.AccountId
from ProductStockOperationLogs o
         left join ProductStocks s on s.Id = o.ProductStockId
         left join Products p on p.Id = s.ProductId;

-- Inventory locations: the categories of an account (EntityId) with their location code.
create view vw_InventoryLocations as
select c.*,
       l.EntityId,
       l.LocationCode
from EntityCategories c
         join EntityCategories_InventoryLocation l on l.EntityCategoryId = c.Id;

-- Tier prices with the volume of their measure unit in the product's base unit.
create view vw_TierPrices as
select tp.*,
       isnull(mip.VolumeToBaseUnit, 1) as MeasureUnitVolumeToBaseUnit
from TierPrices tp
         left join MeasureUnitsInProducts mip on mip.ProductId = tp.ProductId and mip.MeasureUnitId = tp.MeasureUnitId;

-- The accounts that have products, for the product sorting report.
create view vw_SortedProductSummary as
select AccountId
from Products
group by AccountId;

-- Active products (variants) with each active price and the sales channels whose default price group it is.
create view vw_ProductGeneralFeedItems as
select p.Id,
       p.AccountId,
       tp.ProductVariantId,
       sc.Id               as SalesChannelId,
       tp.TierPriceGroupId as PriceGroupId
from Products p
         join TierPrices tp on tp.ProductId = p.Id and tp.Status = 10
         left join SalesChannels sc on sc.DefaultPriceGroupId = tp.TierPriceGroupId
where p.Status = 10;
