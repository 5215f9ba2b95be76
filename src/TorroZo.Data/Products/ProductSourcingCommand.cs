/*
 * Reads products for sourcing and copies one product with its related rows into another account,
 * all through the DbCentre data layer. The three read methods each open their own DbCentre, build
 * a SQL string from the filter and fetch typed collections; the variant reader then attaches
 * default prices and pictures to each variant in memory. ImportProductAsync runs inside one
 * transaction: it inserts the product copy, links it to its source, then copies measure units,
 * attribute groups, fields, values, variants, tier prices and pictures. Each step remaps source
 * ids to new ids through the CloneFrom/ClonedFrom ids or maps filled by earlier steps, so the
 * order of the steps matters, and every false return happens before the commit.
 */
using TorroZo.Common.Entities;
using TorroZo.Common.Inventory;
using TorroZo.Common.Products;
using TorroZo.Common.Storage;
using TorroZo.Data.Entities;
using TorroZo.Restme.Dapper;
using System.Data;

namespace TorroZo.Data.Products;

/// <summary>
/// Holds no state; every method that reaches the database creates and disposes its own DbCentre.
/// </summary>
public static class ProductSourcingCommand
{
    /// <summary>
    /// Starts from fixed account and status values and keeps only promoter-created products with a
    /// tier price in the default price group of a sales channel of the requested type. Keywords
    /// match a name substring, an exact sku or barcode, or an exact sku or barcode of a product
    /// variant having the same fixed status value. The category filter is added only for ids above
    /// zero.
    /// </summary>
    public static async Task<ProductCollection> GetProductsAsync(ProductQuery filter)
    {
        using var db = new DbCentre();
        string productQueryString =
            "select * from Products where AccountId=1 and Status=10 and IsPromoterCreatedProduct=1 and Id in (select ProductId from [torrozo].[dbo].[TierPrices] a inner join SalesChannels b on a.TierPriceGroupId=b.DefaultPriceGroupId where b.ChannelType=@ChannelType)";
        if (filter.NameKeywords.IsNotNullOrEmpty())
        {
            productQueryString +=
                " and ( (name like '%' + @NameKeywords + '%' or sku = @NameKeywords or barcode = @NameKeywords)  or (select count(1) from ProductVariants pv where pv.status=10 and (pv.variantSku =@NameKeywords or pv.variantBarcode = @NameKeywords) and pv.ProductId = Products.Id)>0)";
        }

        if (filter.ProductCategoryId > 0)
        {
            productQueryString +=
                " and ProductCategoryId=@ProductCategoryId";
        }
        
        // sortByColumn starts empty, so the check below always sets it to "CreatedOnUtc desc" and
        // each page lists the newest products first.
        var sortByColumn = "";
        if (sortByColumn.IsNullOrEmpty())
        {
            sortByColumn = "CreatedOnUtc desc";
        }
        
        // All three parameters are bound every time; keywords and category only take effect when
        // their clause was appended above.
        return await db.Products.FullQuery(productQueryString)
            .Params(new
            {
                NameKeywords = filter.NameKeywords,
                ChannelType = filter.SalesChannelType,
                ProductCategoryId = filter.ProductCategoryId, // this can be null and hence needs to be nullable.
            }).Paginated(filter.PageIndex, filter.PageSize, sortByColumn).FetchAsync<Product, ProductCollection>();
    }

    /// <summary>
    /// Ids of zero or less return null without opening a database; otherwise the row is read by
    /// primary key and FetchAsync's result is returned as is.
    /// </summary>
    public static async Task<Product?> GetProductAsync(long productId)
    {
        if (productId <= 0)
        {
            return null;
        }

        using var db = new DbCentre();
        var queryString = "select * from Products where Id=@Id";
        return await db.Products.FullQuery(queryString).Params(new
        {
            Id = productId
        }).FetchAsync<Product>();
    }

    /// <summary>
    /// Returns an empty collection, not null, when ProductId is zero or less.
    /// </summary>
    public static async Task<ProductVariantCollection?> GetProductVariantsAsync(ProductVariantQuery filter)
    {
        var ret = new ProductVariantCollection();
        if (filter.ProductId <= 0)
        {
            return ret;
        }

        var productId = filter.ProductId;

        using var db = new DbCentre();

        var queryString = "select * from ProductVariants where ProductId=@ProductId";
        // Statuses are cast to their integer values and joined into the IN list, so two statuses
        // become "in (a,b)" with their numbers; a null Statuses keeps variants of every status.
        if (filter.Statuses is not null)
        {
            var statuses = string.Join(',', filter.Statuses.Select(o => (int)o).ToArray());
            queryString = queryString + " and Status in (" + statuses + ")";
        }
        // Appended last so it follows any status clause; this order is what Paginated pages
        // through.
        queryString += " order by SortOrder";

        ret = await db.ProductVariants.FullQuery(queryString)
            .Params(new
            {
                ProductId = filter.ProductId
            }).Paginated(filter.PageIndex, filter.PageSize).FetchAsync<ProductVariant, ProductVariantCollection>();
        
        // Prices and pictures are read once for the whole product rather than per variant, then
        // matched in memory by ProductVariantId. Only default tier prices joined to an existing
        // variant and only default pictures with Active status are read. A variant with no match
        // keeps a null CurrentUnitPrice and gets an empty picture collection.
        if (ret.Count > 0)
        {
            // get variant prices
            queryString =
                "select a.* from TierPrices a inner join ProductVariants b on a.ProductVariantId=b.Id where a.IsDefaultPrice=1 and a.ProductId=@productId";
            var prices = await db.TierPrices.FullQuery(queryString).Params(new { productId = productId })
                .FetchAsync<TierPrice, TierPriceCollection>();

            
            // Get Pictures
            queryString =
                "select * from FileItems a inner join FileItems_ProductPictures b on a.Id=b.FileItemId where a.Status=@Status and b.IsDefaultPicture=1 and b.ProductId=@productId";
            var pictures = await db.ProductPictures.FullQuery(queryString)
                .Params(new { productId = productId, Status = EntityStatus.Active })
                .FetchAsync<ProductPicture, ProductPictureCollection>();
            foreach (var variant in ret)
            {
                // If several default prices point at the same variant, the first row returned is
                // used.
                variant.CurrentUnitPrice = prices.FirstOrDefault(p => p.ProductVariantId == variant.Id);
                variant.Pictures = new ProductPictureCollection();
                variant.Pictures.AddRange(pictures.Where(p => p.ProductVariantId == variant.Id));
            }
        }

        return ret;
    }

    /// <summary>
    /// Returns false on any invalid id, missing or non-copyable source, or failed write checked
    /// below. The optional func receives the same DbCentre and runs after all copying, so its work
    /// is part of the same transaction; returning false from it skips the commit.
    /// </summary>
    public static async Task<bool> ImportProductAsync(ProductSourcingImportParam param, Func<DbCentre, Task<bool>>? func=null)
    {
        var productId = param.ProductId;
        if (productId <= 0)
        {
            return false;
        }
        
        if (param.ProductCategoryId <= 0)
        {
            return false;
        }
        
        if (param.TaxCategoryId <= 0)
        {
            return false;
        }

        var newAccountId = param.AccountId;
        if (newAccountId <= 0)
        {
            return false;
        }

        using var db = new DbCentre();
        // Opened before any read; each return false below leaves the method before trans.Commit is
        // reached.
        using var trans = await db.GetDbTransactionAsync();
        
        // get the product
        var product = await db.Products.FullQuery("select * from Products where id = @ProductId")
            .Params(new
            {
                ProductId = productId
            }).FetchAsync<Product>();
        if (product is null)
        {
            return false;
        }
        // Only Active or Restricted source products can be copied.
        if(new [] {EntityStatus.Active, EntityStatus.Restricted}.Contains(product.Status) == false)
        {
            return false;
        }
        
        // Resetting Id makes the insert create a new row; the copy then belongs to the target
        // account with the requested category and tax category, is flagged promoter-created rather
        // than promoter product, and has no shipping rate group.
        product.Id = 0;
        product.Status = EntityStatus.Active;
        product.CreatedOnUtc = DateTime.UtcNow;
        product.UpdatedOnUtc = DateTime.UtcNow;
        product.ProductCategoryId = param.ProductCategoryId;
        product.TaxCategoryId = param.TaxCategoryId;
        product.AccountId = newAccountId;
        product.IsPromoterProduct = false;
        product.IsPromoterCreatedProduct = true;
        product.ShippingRateGroupId = 0;
        
        // The value from ExecuteInsertAsync becomes the new id; zero or less counts as failure.
        product.Id = await db.Products.Insert(product).ExecuteInsertAsync();
        if(product.Id <= 0)
        {
            return false;
        }

        // Records which source product the new product came from.
        var queryString =
            "insert into Products_PromoterCreatedProducts (OriginalProductId, CreatedOnUtc, LastUpdatedOnUtc, DerivedProductId) values (@OriginalProductId, @CreatedOnUtc, @LastUpdatedOnUtc, @DerivedProductId)";
        if(await db.Products.FullQuery(queryString)
            .Params(new
            {
                OriginalProductId = productId,
                CreatedOnUtc = DateTime.UtcNow,
                LastUpdatedOnUtc = DateTime.UtcNow,
                DerivedProductId = product.Id
            }).ExecuteAsync() <= 0)
        {
            return false;
        }
        
        // copy the measure units
        queryString = "select * from MeasureUnits where AccountId=@AccountId and Status=@Status";
        // The target account's active units, used to reuse a unit with the same Name instead of
        // inserting a duplicate.
        var myMeasures = await db.MeasureUnits.FullQuery(queryString)
            .Params(new
            {
                AccountId = newAccountId,
                Status = EntityStatus.Active
            }).FetchAsync<MeasureUnit, MeasureUnitCollection>();

        queryString =
            "select * from MeasureUnits a inner join MeasureUnitsInProducts b on a.Id=b.MeasureUnitId where a.Status=@Status and b.ProductId=@ProductId";
        // The source product's active units joined with their per-product data, IsBaseUnit and
        // VolumeToBaseUnit.
        var measures = await db.MeasureUnits.FullQuery(queryString)
            .Params(new { ProductId = productId, Status = EntityStatus.Active })
            .FetchAsync<ProductMeasureUnit, ProductMeasureUnitCollection>();

        if (measures.Count > 0)
        {
            foreach (var m in measures)
            {
                // With no unit of the same Name, the source row object itself is moved to the
                // target account and inserted, so m and measure are one object and both now carry
                // the new id while CloneFromMeasureUnitId keeps the source id. Adding it to
                // myMeasures lets the tier price step find it.
                var measure = myMeasures.FirstOrDefault(p => p.Name == m.Name);
                if (measure is null)
                {
                    measure = m;
                    measure.CloneFromMeasureUnitId = m.Id;
                    measure.AccountId = newAccountId;
                    measure.Id = await db.MeasureUnits.Insert(measure).ExecuteInsertAsync();
                    myMeasures.Add(m); // to match the ID in this account
                }
                else
                {
                    // Set only in memory on the existing unit so the tier price step can map the
                    // source unit id to it.
                    measure.CloneFromMeasureUnitId = m.Id;
                }
                
                // associate the measure with the product
                if (await db.MeasureUnitsInProducts.Insert(new MeasureUnitInProduct()
                    {
                        MeasureUnitId = measure.Id,
                        ProductId = product.Id,
                        IsBaseUnit = m.IsBaseUnit,
                        VolumeToBaseUnit = m.VolumeToBaseUnit
                    }, null, null, false).ExecuteAsync() <= 0)
                {
                    return false;
                }

                // The product row is pointed at measure.Id, the unit in the target account; an
                // update touching no row makes the import fail.
                if (m.IsBaseUnit)
                {
                    product.DefaultStockMeasureUnitId = m.Id;
                    if (await db.ExecuteAsync("update Products set DefaultStockMeasureUnitId=@DefaultStockMeasureUnitId where Id=@Id",
                            new
                            {
                                DefaultStockMeasureUnitId = measure.Id,
                                Id = product.Id
                            }) <= 0)
                    {
                        return false; // the product has to have a default base measure
                    }
                }
            }
        }

        // copy the attribute configurations
        queryString =
            "select * from EntityFieldGroups a inner join EntityFieldGroups_ProductAttribute b on a.Id=b.EntityFieldGroupId where a.Status=@Status and b.EntityId=@productId";
        var attributeGroups = await db.EntityFieldGroupsInProductAttributes.FullQuery(queryString)
            .Params(new { productId, Status = EntityStatus.Active })
            .FetchAsync<EntityFieldGroup, EntityFieldGroupCollection>();

        // Groups are copied before fields because each field looks up its new group through
        // ClonedFromGroupId.
        foreach (var attributeGroup in attributeGroups)
        {
            attributeGroup.AccountId = newAccountId;
            attributeGroup.ClonedFromGroupId = attributeGroup.Id;
            attributeGroup.Id = await db.EntityFieldGroups.Insert(attributeGroup).ExecuteInsertAsync();
            if(attributeGroup.Id <= 0)
            {
                return false;
            }

            if (await db.EntityFieldGroupsInProductAttributes.Insert(new EntityFieldGroupAssociation()
                {
                    EntityFieldGroupId = attributeGroup.Id,
                    EntityId = product.Id
                }).ExecuteAsync() <= 0)
            {
                return false;
            }
        }
        // The source product's active attribute fields.
        queryString =
            "select * from EntityFields a inner join EntityFields_ProductAttribute b on a.Id=b.EntityFieldId where a.Status=@Status and b.EntityId=@productId";
        var attributes = await db.EntityFields.FullQuery(queryString).Params(new { productId, Status = EntityStatus.Active })
            .FetchAsync<EntityField, EntityFieldCollection>();
        
        var attributeValues = new EntityFieldValueCollection();
        if(attributes.Count > 0)
        {
            // get attribute values
            queryString = "select * from EntityFieldValues where Status=@Status and EntityFieldId in (" +
                          string.Join(',', attributes.Select(o => o.Id).ToArray()) + 
                          ")";

            // Values are read while the fields still hold their source ids, which the IN list
            // uses; the loop below overwrites those ids.
            attributeValues = await db.EntityFieldValues.FullQuery(queryString)
                .Params(new { Status = EntityStatus.Active })
                .FetchAsync<EntityFieldValue, EntityFieldValueCollection>();
            
            foreach (var attr in attributes)
            {
                attr.AccountId = newAccountId;
                attr.ClonedFromFieldId = attr.Id;
                attr.CreatedOnUtc = DateTime.UtcNow;
                attr.UpdatedOnUtc = DateTime.UtcNow;
                // A field whose group was not copied keeps its source FieldGroupId.
                var group = attributeGroups.FirstOrDefault(o => o.ClonedFromGroupId == attr.FieldGroupId);
                if (group is not null)
                {
                    attr.FieldGroupId = group.Id;
                }

                attr.Id = await db.EntityFields.Insert(attr).ExecuteInsertAsync();
                if(attr.Id <= 0)
                {
                    return false;
                }

                if (await db.EntityFieldsInProductAttributes.Insert(new EntityFieldAssociation()
                    {
                        EntityFieldId = attr.Id,
                        EntityId = product.Id
                    }).ExecuteAsync() <= 0)
                {
                    return false;
                }
            }
            
            // Each value is moved to its copied field through ClonedFromFieldId, keeping its
            // source field id when none matches; ClonedFromValueId then lets variant associations
            // find the copy.
            foreach (var val in attributeValues)
            {
                var attr = attributes.FirstOrDefault(o => o.ClonedFromFieldId == val.EntityFieldId);
                if (attr is not null)
                {
                    val.EntityFieldId = attr.Id;
                }

                val.ClonedFromValueId = val.Id;
                val.Id = await db.EntityFieldValues.Insert(val).ExecuteInsertAsync();
                if (val.Id <= 0)
                {
                    return false;
                }   
            }    
        }
        
        // copy over all the variations.
        var variants = await db.ProductVariants
            .FullQuery("select * from ProductVariants where ProductId=@ProductId and Status=@Status").Params(new
            {
                ProductId = productId,
                Status = EntityStatus.Active
            })
            .FetchAsync<ProductVariant, ProductVariantCollection>();

        var newVariants = new ProductVariantCollection();
        var variantIds = new Dictionary<long, long>();
        
        // For each active source variant, its value associations are read while va.Id is still the
        // source id, the variant is inserted under the new product, and each association is
        // recreated against the copied value. Associations whose value was not copied are skipped.
        // variantIds maps source variant id to new id for the tier price step.
        if (variants is not null && variants.Count() > 0)
        {
            foreach (var va in variants)
            {
                var associations = await db.EntityFieldValuesInProductVariants
                    .FullQuery("select * from EntityFieldValues_ProductVariant where EntityId=@EntityId")
                    .Params(new { EntityId = va.Id })
                    .FetchAsync<ProductVariantValueAssociation, ProductVariantValueAssociationCollection>();
                
                // Clone each variant to the product which belongs to the same account
                va.ProductId = product.Id;
                va.CreatedOnUtc = DateTime.UtcNow;
                var sourceVariantId = va.Id;
                va.Id = await db.ProductVariants.Insert(va).ExecuteInsertAsync();

                if (va.Id <= 0)
                {
                    return false;
                }
                
                foreach (var association in associations)
                {
                    var val = attributeValues.FirstOrDefault(p => p.ClonedFromValueId == association.EntityFieldValueId);
                    if (val is not null)
                    {
                        if (await db.EntityFieldValuesInProductVariants.Insert(new ProductVariantValueAssociation()
                            {
                                EntityFieldValueId = val.Id,
                                EntityId = va.Id,
                            }, null, null, false).ExecuteAsync() <= 0)
                        {
                            return false;
                        }
                    }
                }
                
                newVariants.Add(va);
                variantIds.Add(sourceVariantId, va.Id);
            }            
        }

        // Every active source price is copied into param.PriceGroupId, with its measure unit and
        // variant ids remapped where a match exists.
        var tierPrices = await db.TierPrices.FullQuery("select * from TierPrices where ProductId=@ProductId and Status=@Status").Params(new
        {
            ProductId = productId,
            Status = EntityStatus.Active
        }).FetchAsync<TierPrice, TierPriceCollection>(); 
        if (tierPrices?.Count() > 0)
        {
            foreach (var tierPrice in tierPrices)
            {
                tierPrice.ProductId = product.Id;
                tierPrice.CreatedOnUtc = DateTime.UtcNow;
                tierPrice.UpdatedOnUtc = DateTime.UtcNow;
                
                // group is NEW and is created from previous action
                // Each account MUST have a unique default group
                tierPrice.TierPriceGroupId = param.PriceGroupId;
                
                // if a measure unit is specified, map it to this account's unit
                if (tierPrice.MeasureUnitId > 0)
                {
                    // Uses the CloneFromMeasureUnitId recorded during the measure step; an
                    // unmatched unit id is kept unchanged.
                    var measure = myMeasures.FirstOrDefault(p => p.CloneFromMeasureUnitId == tierPrice.MeasureUnitId);
                    if (measure is not null)
                    {
                        tierPrice.MeasureUnitId = measure.Id;
                    }
                }
                
                // if a variant is specified, map it to the copy's variant
                if (variantIds.TryGetValue(tierPrice.ProductVariantId, out var variantId))
                {
                    tierPrice.ProductVariantId = variantId;
                }
                
                tierPrice.Id = await db.TierPrices.Insert(tierPrice).ExecuteInsertAsync();
                if (tierPrice.Id <= 0)
                {
                    return false;
                }
            }
        }
        else
        {
            // A source product with no active tier prices makes the import fail.
            return false;
        }
        
        // copy pictures
        var pictures = await db.FileItems.FullQuery(
            "select * from FileItems where Status=@Status and Id in (select fileItemId from fileItems_ProductPictures where ProductId =@ProductId)")
            .Params(new { ProductId = productId, Status = EntityStatus.Active })
            .FetchAsync<FileItem, FileItemCollection>();

        if (pictures is not null && pictures.Count() > 0)
        {
            var associations = await db.ProductPictureFileItems
                .FullQuery("select * from FileItems_ProductPictures where ProductId=@ProductId")
                .Params(new { ProductId = productId })
                .FetchAsync<ProductPictureFileItemAssociation, ProductPictureFileItemAssociationCollection>();

            foreach (var pic in pictures)
            {
                // Links are read once for the product and matched here by the source file id
                // before pic.Id is overwritten.
                var pictureAssociations = associations.Where(p => p.FileItemId == pic.Id).ToList();
                
                pic.AccountId = newAccountId;
                pic.CreatedOnUtc = DateTime.UtcNow;
                pic.LastTimeModifiedUtc = DateTime.UtcNow;
                pic.Id = await db.FileItems.Insert(pic).ExecuteInsertAsync();
                if(pic.Id <= 0)
                {
                    return false;
                }

                if (pictureAssociations.Count > 0)
                {
                    foreach (var association in pictureAssociations)
                    {
                        var pictureAssociation = new ProductPictureFileItemAssociation
                        {
                            FileItemId = pic.Id,
                            ProductId = product.Id,
                            SortOrder = association.SortOrder,
                            IsDefaultPicture = association.IsDefaultPicture
                        };
                        if (await db.ProductPictureFileItems.Insert(pictureAssociation, null, null, false).ExecuteAsync() <= 0)
                        {
                            return false;
                        }
                    }
                }
            }
        }
        
        // Runs last so it can rely on every copied row and the new product id.
        if (func is not null)
        {
            var code = await func(db);
            if (code == false)
            {
                return false;
            }
        }
        
        // The only commit; each earlier return false skips it.
        trans.Commit();

        return true;
    }
}
