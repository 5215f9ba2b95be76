/*
 * Reads, creates and updates products, pairing a SQL store reached through DbCentre with an
 * Elasticsearch index reached through OeCore. Reads try the index first unless the caller skips
 * the cache. They then fall back to the database, where FetchProductDataAsync fills in variants,
 * measure units, tier prices, the previous price, pictures, categories and promoter links. Writes
 * run in a transaction on one DbCentre and commit only when their steps report affected rows;
 * afterwards they queue an IndexProduct job, sometimes also indexing inline, so the index catches
 * up with the database. ResponseDataCleanUp filters index results by price group, and
 * GetFilteredProduct does the same for single products.
 */
using System.Data;
using Nest;
using TorroZo.Common;
using TorroZo.Common.Directory;
using TorroZo.Common.Entities;
using TorroZo.Common.Inventory;
using TorroZo.Common.Products;
using TorroZo.Common.Products.Reports;
using TorroZo.Common.Sales;
using TorroZo.Common.Workflows;
using TorroZo.Data.Entities;
using TorroZo.Data.Sales;
using TorroZo.Restme.Dapper;
using TorroZo.Restme.Dapper.Common;


namespace TorroZo.Data.Products;

public static partial class ProductCommand
{
	/// <summary>
	/// Pages through products matching the filters, serving them from the search index when allowed
	/// and otherwise from the database. A null filter or a negative QueryingAccountId yields an
	/// empty collection.
	/// </summary>
	public static async Task<ProductCollection> GetProductsAsync(ProductQuery filters)
	{
		var lstFiltered = new ProductCollection();
		if (filters?.QueryingAccountId >= 0)
		{
			// One built object carries both the Elasticsearch descriptor and the SQL where clause,
			// parameters and ordering, so both paths apply the same filters.
			var searchDbQueryObj = BuildProductSearchQuery(filters);
			if (!filters.SkipCache)
			{
				//fetch from cache first follow 
				var searchResponse =
					await OeCore.Instance.Elastic.SearchAsync<Product>(searchDbQueryObj.EsSearchDescriptor);
				// An invalid search response does not end the method; control drops through to the
				// database path below.
				if (searchResponse.IsValid)
				{
					lstFiltered.TotalRecordsCount = searchResponse.Total;
					// TotalRecordsCount comes from the index hit total, not from the page size, so
					// paging callers see the full match count.
					lstFiltered.AddRange(ResponseDataCleanUp(searchResponse.Documents, filters.PriceGroupId));
					return lstFiltered;
				}
			}

			//fetch from database
			using (var db = new DbCentre())
			{
				// When the built query has no ordering, rows come back by sortOrder descending,
				// which is the value set by UpdateProductSortingAsync.
				lstFiltered = await db.Products.Query(searchDbQueryObj.Query)
				                      .Params(searchDbQueryObj.ParamInput)
				                      .Paginated(filters.PageIndex, filters.PageSize,
				                                 searchDbQueryObj.OrderBy.IsNullOrEmpty()
					                                 ? "sortOrder desc"
					                                 : searchDbQueryObj.OrderBy)
				                      .FetchAsync<Product, ProductCollection>();
				if (lstFiltered?.Count > 0)
				{
					// The total is copied from the database query, and products skipped below are
					// not subtracted from it.
					var filledResult = new ProductCollection() { TotalRecordsCount = lstFiltered.TotalRecordsCount };
					foreach (var product in lstFiltered)
					{
						// Passing the open db keeps every detail query for this page on the same
						// DbCentre.
						var filledData = await FetchProductDataAsync(product, db, filters.PriceGroupId);
						
						// A null fill result, or one whose id differs, leaves the product out of
						// the page.
						if (filledData?.Id != product.Id) continue;
						filledResult.Add(filledData);
						if (!filters.SkipCache)
						{
							// In production the reindex is deferred to the job queue; elsewhere
							// the filled product is indexed inline before the next product is
							// processed.
							if (OeCore.Instance.IsInProduction)
							{
								OeCore.Instance.QueueJob<Product>(JobQueueType.IndexProduct, product.Id);
							}
							else
							{
								await filledData.IndexItAsync();
							}
						}
					}

					return filledResult;
				}
			}
		}

		// Also reached when the database page is null or empty.
		return new ProductCollection();
	}

	/// <summary>
	/// Inserts a new product together with its default tier price, an optional specification
	/// template entity and a base measure unit row, all in one transaction, then returns the
	/// product reloaded. Returns null for a null product, for a product that already has an id, or
	/// when any step fails.
	/// </summary>
	public static async Task<Product> CreateProductAsync(Product product, bool updateStatus = false)
	{
		if (product?.Id != 0)
			return null;
		// Unless the caller asks to keep the given status, new products always start Active.
		if (!updateStatus) product.Status = EntityStatus.Active;
		// Dates outside the SQL datetime range, such as a default DateTime, are replaced with the
		// current UTC time.
		product.CreatedOnUtc = product.CreatedOnUtc.IsValidSqlDateTime()
			                       ? product.CreatedOnUtc
			                       : DateTime.UtcNow;
		product.UpdatedOnUtc = product.UpdatedOnUtc.IsValidSqlDateTime()
			                       ? product.UpdatedOnUtc
			                       : DateTime.UtcNow;
		using var db = new DbCentre();
		using var transaction = await db.GetDbTransactionAsync();
		try
		{
			var productId =
				await db.Products.Insert(product).ExecuteInsertAsync();
			if (productId > 0)
			{
				product.Id = productId;
				// Only an unsaved CurrentUnitPrice (Id 0) is inserted as the default price. A null
				// price or one already saved is skipped, and successful stays true.
				var successful = true;
				//create default price
				if (product.CurrentUnitPrice?.Id == 0)
				{
					var currentUnitPrice = product.CurrentUnitPrice;
					currentUnitPrice.ProductId = productId;
					currentUnitPrice.CreatedOnUtc = DateTime.UtcNow;
					currentUnitPrice.IsDefaultPrice = true;
					// The maximum is checked before the minimum is clamped. For example, Max 0
					// becomes int.MaxValue, and so does Max 5 with Min 10. Min -3 becomes 0 only
					// after Max has been compared against -3.
					currentUnitPrice.MaximumOrderQuantity = currentUnitPrice.MaximumOrderQuantity <= 0
					                                        || currentUnitPrice.MaximumOrderQuantity <
					                                        currentUnitPrice.MinimumOrderQuantity
						                                        ? int.MaxValue
						                                        : currentUnitPrice.MaximumOrderQuantity;
					currentUnitPrice.MinimumOrderQuantity = currentUnitPrice.MinimumOrderQuantity < 0
						                                        ? 0
						                                        : currentUnitPrice.MinimumOrderQuantity;
					// A missing measure unit falls back to the product's default stock unit, which
					// is also the unit used for the base measure unit row below.
					currentUnitPrice.MeasureUnitId = currentUnitPrice.MeasureUnitId <= 0
						                                 ? product.DefaultStockMeasureUnitId
						                                 : currentUnitPrice.MeasureUnitId;
					currentUnitPrice.Status = EntityStatus.Active;
					var createdDefaultPrice =
						await db.TierPrices.Insert(currentUnitPrice).ExecuteInsertAsync();
					successful = createdDefaultPrice > 0;
				}

				//create specification template entity
				if (product.IsSpecificationTemplate)
				{
					// The template entity is created with the same db instance as the product
					// insert.
					var customEntity = await
						                   CustomEntityCommand.CreateCustomEntityAsync(new CustomEntity()
						                   {
							                   Name = product.Name,
							                   Status = EntityStatus.Active,
							                   AccountId = product.AccountId,
							                   OwnerId = productId,
							                   CustomEntityType = CustomEntityType.ProductSpecificationLink
						                   }, db);
					// successful turns false if the default price insert failed or no entity id
					// came back, and the write-back below is then skipped.
					successful = successful && customEntity?.Id > 0;
					if (successful)
					{
						product.SpecificationTemplateEntityId = customEntity.Id;
						// The new entity id is written back with a separate update because the
						// product row already exists by the time the entity is created.
						successful = successful && await db.Products
						                                   .FullQuery(
							                                   "update products set specificationTemplateEntityId = @customEntityId where id = @productId")
						                                   .Params(new { customEntityId = customEntity.Id, productId })
						                                   .ExecuteAsync() > 0;
					}
				}

				if (successful)
				{
					//create base measure unit default
					var baseMeasureUnitInProduct = new MeasureUnitInProduct()
					{
						IsBaseUnit = true,
						MeasureUnitId = product.DefaultStockMeasureUnitId,
						ProductId = productId,
						VolumeToBaseUnit = decimal.One
					};
					// Every new product gets its default stock unit as its base unit with a volume
					// of one. Commit happens only when this insert affects a row.
					if (await db.MeasureUnitsInProducts.Insert(baseMeasureUnitInProduct, null, null, false).ExecuteAsync() > 0)
					{
						transaction.Commit();
						// The reload after commit goes through GetProductAsync, which falls back
						// to the database and queues indexing when the index has no entry yet.
						return await GetProductAsync(productId);
					}
				}
			}
		}
		catch (TorroZoDbException dbException)
		{
			// Database logic conflicts are logged together with the product, and the method falls
			// through to return null.
			OeCore.LogError(OeCore.Presets.LogEventIds.Database.LogicConflicts, dbException, dbException.Message,
			                product);
		}
		catch (Exception exc)
		{
			OeCore.LogError(OeCore.Presets.LogEventIds.Database.InsertError, exc, exc.Message, product);
			transaction.Rollback();
		}

		return null;
	}

	/// <summary>
	/// Returns one product, optionally narrowed to a variant and a price group. It comes from the
	/// index unless skipCache is set, otherwise from the database. Non-positive ids return null.
	/// </summary>
	public static async Task<Product> GetProductAsync(long productId, long productVariantId = 0,
	                                                  long priceGroupId = 0, bool skipCache = false)
	{
		if (productId <= 0) return null;
		if (!skipCache)
		{
			var product = await PlatformIndex.GetFromIndexAsync<Product>(productId);
			if (product?.Id > 0)
			{
				// A cached product that has no positive id after filtering does not end the
				// lookup; the database is tried next.
				var _product = GetFilteredProduct(product, productVariantId, priceGroupId);
				if (_product?.Id > 0)
					return _product;
			}
		}

		var productFromDb = GetFilteredProduct(await FetchProductDataAsync(productId, priceGroupId: priceGroupId),
		                                       productVariantId, priceGroupId);
		// When the cache was allowed but missed, a reindex job is queued so later reads can be
		// served from the index.
		if (!skipCache)
			OeCore.Instance.QueueJob<Product>(JobQueueType.IndexProduct, productId);
		return productFromDb;
	}

	/// <summary>
	/// Narrows a loaded product in place and returns the same instance, so callers holding that
	/// object see the changes.
	/// </summary>
	private static Product GetFilteredProduct(Product product, long productVariantId, long priceGroupId)
	{
		if (productVariantId > 0 && product != null && product.Id > 0)
		{
			var productVariant = product?.Variants?.FirstOrDefault(item => item.Id == productVariantId);
			if (productVariant?.Id == productVariantId)
			{
				// An unknown variant id leaves the product's own details as they are.
				product.AssignVariantDetails(productVariant);
			}
		}

		// Variants with no tier price in the group are dropped entirely, and the ones kept carry
		// only that group's prices. For example, a variant priced in groups 1 and 2 keeps only its
		// group 2 prices when priceGroupId is 2.
		if (priceGroupId > 0)
		{
			if (product?.Variants?.Count > 0)
			{
				var lstFilteredVariants = new ProductVariantCollection();
				foreach (var variant in product.Variants)
				{
					var tierPricesFiltered = variant.TierPrices?.Where(item => item.TierPriceGroupId == priceGroupId)
					                                .ToList();
					if (tierPricesFiltered?.Count > 0)
					{
						variant.TierPrices = new TierPriceCollection();
						variant.TierPrices.AddRange(tierPricesFiltered);
						lstFilteredVariants.Add(variant);
					}
				}

				product.Variants = lstFilteredVariants;
			}

			//product tier prices
			if (product?.TierPrices?.Count > 0)
			{
				var lstFilteredPrices =
					product.TierPrices?.Where(item => item.TierPriceGroupId == priceGroupId).ToList();
				// Unlike variants, product-level prices are replaced only if some of them match.
				// With no price in the group, the full list is returned unfiltered.
				if (lstFilteredPrices?.Count > 0)
				{
					product.TierPrices                      = new TierPriceCollection();
					product.TierPrices.AddRange(lstFilteredPrices);
				}
			}
		}

		return product;
	}

	/// <summary>
	/// Loads the product row by id and passes it to the filling overload. A caller-supplied db is
	/// used and left open; the locally created one is disposed on return.
	/// </summary>
	private static async Task<Product> FetchProductDataAsync(long productId, DbCentre db = null,
	                                                         long priceGroupId = 0)
	{
		if (productId <= 0) return null;
		using var newDb = new DbCentre();
		db ??= newDb;
		var productFromDb = await db.Products
		                            .Query("id = @ProductId")
		                            .Params(new { ProductId = productId })
		                            .FetchAsync<Product>();
		if (productFromDb?.Id > 0)
		{
			return await FetchProductDataAsync(productFromDb, db, priceGroupId);
		}

		return null;
	}

	/// <summary>
	/// Fills the product's detail collections from the database, querying each part only while it
	/// is still empty, so a partly loaded product keeps what it already has. A null product, a
	/// non-positive id or a null db returns null.
	/// </summary>
	public static async Task<Product> FetchProductDataAsync(Product product, DbCentre db, long priceGroupId = 0)
	{
		if (!(product?.Id > 0) || db == null) return null;
		//variants
		if (!product.IsEndProduct)
		{
			// End products skip variant loading. For other products, each variant is filled on the
			// same db with the same price group.
			if (!(product.Variants?.Count > 0))
			{
				product.Variants = await db.ProductVariants.Query("productId = @id and status = 10")
				                           .Params(new { id = product.Id })
				                           .FetchAsync<ProductVariant, ProductVariantCollection>();
				if (product.Variants?.Count > 0)
				{
					foreach (var productVariant in product.Variants)
					{
						await ProductVariantCommand.FetchProductVariantDataAsync(productVariant, db, priceGroupId);
					}
				}
			}
		}

		//base measure unit
		if (!(product.BaseMeasureUnit?.Id > 0))
		{
			product.BaseMeasureUnit = await
				                          db.ProductMeasureUnits.Query(" ProductId = @id and isBaseUnit = 1")
				                          .Params(new { id = product.Id })
				                          .FetchAsync<ProductMeasureUnit>();
		}

		//stock measure unit
		if (!(product.StockMeasureUnit?.Id > 0))
		{
			product.StockMeasureUnit =
				await db.ProductMeasureUnits
				        .Query(" ProductId = @id and measureUnitId = @defaultStockMeasureUnitId")
				        .Params(new { id = product.Id, defaultStockMeasureUnitId = product.DefaultStockMeasureUnitId })
				        .FetchAsync<ProductMeasureUnit>();
		}

		//product prices
		if (!(product.TierPrices?.Count > 0))
		{
			// Product-level prices are the rows with no variant id. The price group condition is
			// appended only when a positive group is given.
			var qs = " productId = @id and productVariantId is null and status=10 ";
			if (priceGroupId > 0)
			{
				qs += " and tierPriceGroupId = @priceGroupId";
			}

			product.TierPrices = await db.TierPrices.Query(qs)
			                             .Params(new { id = product.Id, priceGroupId = priceGroupId })
			                             .FetchAsync<TierPrice, TierPriceCollection>();

			//if tier prices are empty for base product check for default variant tier prices
			if (!(product.TierPrices?.Count > 0))
			{
				// With no product-level price, the default variant's prices are used instead; if
				// there is no default variant, id 0 is passed.
				if (product.Variants?.Count > 0)
				{
					qs = " productId = @id and productVariantId = @productVariantId";
					if (priceGroupId > 0)
					{
						qs += " and tierPriceGroupId = @priceGroupId";
					}

					product.TierPrices = await db.TierPrices.Query(qs)
					                             .Params(new
					                             {
						                             id = product.Id, priceGroupId = priceGroupId,
						                             productVariantId = product.DefaultVariant?.Id ?? 0
					                             })
					                             .FetchAsync<TierPrice, TierPriceCollection>();
				}
			}
		}

		//previous unit price
		if (!(product.PreviousUnitPrice?.Id > 0))
		{
			// The newest Update-type history entry across the product's status 10 tier prices is
			// found by taking one row ordered by Id descending.
			var qs = " tierPriceId in (select id from TierPrices where productId = @id and status = 10) and status = 10 and priceChangeType=@priceChangeType";
			if (priceGroupId > 0)
			{
				qs += " and tierPriceGroupID = @priceGroupId";
			}

			var lastPriceChange = await
				                      db.TierPriceHistories
				                        .Query(
					                        qs)
				                        .Params(new { id = product.Id, priceChangeType = TierPriceChangeType.Update, priceGroupId = priceGroupId })
				                        .Paginated(0, 1, "Id desc")
				                        .FetchAsync<TierPriceHistory, TierPriceHistoryCollection>();
			var historyPrice = lastPriceChange?.FirstOrDefault();
			if (historyPrice?.Id > 0)
			{
				// The history entry is used only if its tier price is among the prices loaded
				// above, so a price left out by the group filter yields no previous price.
				var tierPrice = product.TierPrices?.FirstOrDefault(item => item.Id == historyPrice.TierPriceId);
				if (tierPrice?.Id > 0)
				{
					//case: should the currency be different already handled in price change operation
					//action: historical unit price will be recorded to the current currency.
					product.PreviousUnitPrice = tierPrice.JsonSerialize().JsonDeserialize<TierPrice>();
					product.PreviousUnitPrice.UnitPrice   = historyPrice.UnitPrice;
					product.PreviousUnitPrice.CreatedOnUtc = historyPrice.LoggedOnUtc;
					product.PreviousUnitPrice.CurrencyId  = historyPrice.CurrencyId;
					
					//fetch currency details
					if (tierPrice.CurrencyId != historyPrice.CurrencyId)
					{
						// Currency display data is looked up only when the currency changed;
						// otherwise the fields copied from the current tier price already describe
						// it. A missing exchange rate becomes 0.
						var currencyDetails =
							await CurrencyCommand.GetAccountCurrencyAsync(product.AccountId, historyPrice.CurrencyId, false);
						product.PreviousUnitPrice.CurrencyDisplay          = currencyDetails?.Display;
						product.PreviousUnitPrice.CurrencyThreeLetterCode  = currencyDetails?.ThreeLetterCode;
						product.PreviousUnitPrice.CurrencyExchangeRateToBaseCurrency =
							currencyDetails?.ExchangeRateToBaseCurrency ?? 00;
						product.PreviousUnitPrice.BaseCurrencyDisplay = currencyDetails?.BaseCurrencyDisplay;
					}
				}
			}
		}

		//main product pictures
		if (!(product.Pictures?.Count > 0))
		{
			// Only pictures of the product itself are loaded here, not those of its variants.
			var qs = " productId = @id and productVariantId is null and status = 10";
			product.Pictures = await db.ProductPictures.Query(qs)
			                           .Params(new { id = product.Id })
			                           .FetchAsync<ProductPicture, ProductPictureCollection>();
		}

		//parent category structure
		if (!(product.ParentCategories?.Count > 0))
		{
			// Ancestor categories come from the flattened category table, keyed by the product's
			// own category id.
			product.ParentCategories = await
				                           db.ProductCategories.Query("Id in (select parentId from productCategories_Flat where id = @productCategoryId)")
				                           .Params(new
				                           {
					                           productCategoryId = product.ProductCategoryId
				                           })
				                           .FetchAsync<ProductCategory, ProductCategoryCollection>();
		}

		//promotings:
		if (product.IsPromoterProduct && product.AccountId != OeCore.Instance.TorroZoAccountId)
		{
			// Promoter associations are loaded only for promoter products owned by an account
			// other than the platform account.
			if (!(product.PromoterProductAssociations?.Count > 0))
			{
				product.PromoterProductAssociations = await
					db.PromoterProductAssociations
					  .Query(" productId = @Id and status = 10")
					  .Params(new { product.Id })
					  .FetchAsync<PromoterProductAssociation, PromoterProductAssociationCollection>();
			}
		}

		return product;
	}

	/// <summary>
	/// Saves an existing product and rescales unit volumes if its base measure unit changed.
	/// Returns the product reloaded from the database, or the given product if the reload fails.
	/// Returns null when the id or account is not positive, the product is not found, or a write
	/// fails.
	/// </summary>
	public static async Task<Product> UpdateProductAsync(Product product, bool updateTimestamp = true,
	                                                     bool updateStatus = false)
	{
		if (!(product?.Id > 0) || product.AccountId <= 0) return null;

		if (!updateStatus)
		{
			product.Status = EntityStatus.Active;
		}

		if (updateTimestamp || !product.UpdatedOnUtc.IsValidSqlDateTime())
		{
			product.UpdatedOnUtc = DateTime.UtcNow;
		}

		using var db = new DbCentre();
		using var transaction = await db.GetDbTransactionAsync();
		try
		{
			// The stored state is read before the update so the old base measure unit can be
			// compared with the new one.
			var productToBeUpdated =
				await FetchProductDataAsync(product.Id, db)
					.ConfigureAwait(false);
			if (product.Id.Equals(productToBeUpdated?.Id))
			{
				var updatedProduct =
					await db.Products.Update(product, "id=@Id").AddParams(new { product.Id }).ExecuteAsync() > 0;
				// Volumes are rescaled only when the update wrote a row and a different, positive
				// base unit id was supplied.
				if (updatedProduct 
				    && product.BaseMeasureUnit?.Id > 0
				    && productToBeUpdated.BaseMeasureUnit?.Id != product.BaseMeasureUnit?.Id)
				{
					var currentDefaultUnit =
						await db.ProductMeasureUnits.Query("Id = @Id and ProductId = @ProductId")
						        .Params(new { Id = product.BaseMeasureUnit?.Id, ProductId = product.Id })
						        .FetchAsync<ProductMeasureUnit>();
					// The rescale requires the new base unit to belong to this product and to have
					// a positive volume, which also keeps the division below away from zero.
					if (currentDefaultUnit?.Id == product.BaseMeasureUnit?.Id
					    && currentDefaultUnit?.VolumeToBaseUnit > 0)
					{
						// Every unit of the product is divided by the new base unit's volume. For
						// example, with piece at 1 and box at 12, making box the base gives piece
						// 1/12 and box 1. IsBaseUnit becomes 1 only where MeasureUnitId equals the
						// loaded unit's Id, and 0 everywhere else.
						updatedProduct = await db.ProductMeasureUnits
						                         .FullQuery(
							                         " update MeasureUnitsInProducts set VolumeToBaseUnit = VolumeToBaseUnit/@volumeToBaseUnit, IsBaseUnit=IIF(MeasureUnitId=@newBaseMeasureUnitId,1,0)  where MeasureUnitId in (select MeasureUnitId from MeasureUnitsInProducts where productId=@productId) and productId = @productId")
						                         .Params(new
						                         {
							                         volumeToBaseUnit = currentDefaultUnit.VolumeToBaseUnit,
							                         productId = currentDefaultUnit.ProductId,
							                         newBaseMeasureUnitId = currentDefaultUnit.Id
						                         })
						                         .ExecuteAsync() > 0;
					}
				}

				if (updatedProduct)
				{
					transaction.Commit();
					// A job is queued and the freshly loaded product is also indexed inline, so
					// the index is current when this method returns.
					OeCore.Instance.QueueJob<Product>(JobQueueType.IndexProduct, product.Id);
					//update in cache 
					var updatedProductFromDb = await GetProductAsync(product.Id, skipCache: true);
					if (updatedProductFromDb?.Id > 0)
					{
						await updatedProductFromDb.IndexItAsync();
						return updatedProductFromDb;
					}

					return product;
				}
			}

			// Reached when the product was not found or the update affected no rows.
			transaction.Rollback();
		}
		catch (Exception exc)
		{
			OeCore.LogError(OeCore.Presets.LogEventIds.Database.UpdateError, exc, exc.Message);
			transaction.Rollback();
		}

		return null;
	}

	/// <summary>
	/// Sets one product's status and refreshes it in the index. Returns true only if the product
	/// can then be reloaded from the database and is found again through GetProductsAsync.
	/// </summary>
	public static async Task<bool> UpdateProductStatusAsync(long productId, EntityStatus newStatus)
	{
		if (productId <= 0) return false;
		using var db = new DbCentre();
		using var transaction = await db.GetDbTransactionAsync();
		try
		{
			if (await db.ExecuteAsync("update products set status=@Status, updatedOnUtc=@UpdatedOnUtc where Id=@Id",
			                          new
			                          {
				                          Status = newStatus,
				                          Id = productId,
				                          UpdatedOnUtc = DateTime.UtcNow
			                          }) > 0)
			{
				transaction.Commit();
				OeCore.Instance.QueueJob<Product>(JobQueueType.IndexProduct, productId);
				var productFromDb = await GetProductAsync(productId, skipCache: true);
				if (productFromDb?.Id == productId)
				{
					await productFromDb.IndexItAsync();
					// This last check goes through GetProductsAsync filtered by the single id, so
					// the result depends on that method's cache and query path.
					return
					(await GetProductsAsync(new ProductQuery() { ProductIds = new[] { productId } }))
					?.FirstOrDefault()?.Id
					== productId;
				}
			}

			transaction.Rollback();
		}
		catch (Exception exc)
		{
			OeCore.LogError(OeCore.Presets.LogEventIds.Database.UpdateError, exc, exc.Message);
			transaction.Rollback();
		}

		return false;
	}

	/// <summary>
	/// Sets the status of many products in one statement and rolls back on any mismatch between the
	/// affected rows and the array length.
	/// </summary>
	public static async Task<bool> UpdateProductStatusAsync(long[] productIds, EntityStatus newStatus)
	{
		if (!(productIds?.Length > 0)) return false;
		using var db = new DbCentre();
		using var transaction = await db.GetDbTransactionAsync();
		try
		{
			// Duplicate ids count once in the database, so [5, 5] updates one row, fails this
			// comparison and returns false.
			if (await db.ExecuteAsync("update products set status = @Status, updatedOnUtc=@UpdatedOnUtc where Id in (" +
			                          string.Join(',', productIds) + ")", new
			                          {
				                          Status = newStatus, UpdatedOnUtc = DateTime.UtcNow
			                          })
			    == productIds.Length)
			{
				transaction.Commit();
				foreach (var productId in productIds)
				{
					OeCore.Instance.QueueJob<Product>(JobQueueType.IndexProduct, productId);
				}
				return true;
			}

			transaction.Rollback();
		}
		catch (Exception exc)
		{
			OeCore.LogError(OeCore.Presets.LogEventIds.Database.GeneralError, exc, exc.Message);
			transaction.Rollback();
		}

		return false;
	}

	/// <summary>
	/// Counts an account's status 10 products overall and within an optional creation date range.
	/// </summary>
	public static async Task<ProductSummaryReport> GetProductSummaryReportAsync(long accountId,
	                                                                            DateTime? dateFrom = null,
	                                                                            DateTime? dateTo = null)
	{
		if (accountId <= 0) return null;
		using var db = new DbCentre();
		// ISNULL makes a null bound compare the column with itself, so a missing dateFrom or
		// dateTo leaves that side of the range open.
		return new ProductSummaryReport()
		{
			TotalProducts = await db.Products.FullQuery(
					             " select count(id) from products where accountId=@accountId and status = 10")
			                     .Params(new { accountId })
			                     .ExecuteScalarAsync<int>(),
			TotalProductsInPeriod = await db.Products.FullQuery(
					                        " select count(id) from products where accountId = @accountId and status = 10 and createdOnUtc >= ISNULL(@dateFrom,createdOnUtc) and createdOnUtc <= ISNULL(@dateTo,createdOnUtc)")
			                                .Params(new { accountId, dateFrom = dateFrom, dateTo = dateTo })
			                                .ExecuteScalarAsync<int>()
		};
	}

	/// <summary>
	/// Gives every listed product of the account the same sortOrder, which GetProductsAsync uses as
	/// its default ordering.
	/// </summary>
	public static async Task<bool> UpdateProductSortingAsync(long accountId, long[] productIds, long sortOrder)
	{
		if (accountId <= 0 || !(productIds?.Length > 0))
			return false;
		var query = "update Products set sortOrder = @sortOrder where id in (" +
		            string.Join(',', productIds) +
		            ") and accountId = @accountId ";
		using var db = new DbCentre();
		using var trans = await db.GetDbTransactionAsync();
		{
			// Ids that belong to another account or do not exist lower the affected count, so the
			// method returns false without committing.
			if (await db.Products.FullQuery(query)
			           .Params(new { sortOrder, accountId }).ExecuteAsync()
			    != productIds.Length)
				return false;
			trans.Commit();
			foreach (var productId in productIds)
			{
				OeCore.Instance.QueueJob<Product>(JobQueueType.IndexProduct, productId);
			}

			return true;
		}
	}

	/// <summary>
	/// Turns stock control on or off for one product. Returns true only if the product can be
	/// reloaded from the database afterwards; non-positive ids return false.
	/// </summary>
	public static async Task<bool> UpdateProductStockControlStatusAsync(long productId, bool enableStockControl)
	{
		if (productId > 0)
		{
			using var db = new DbCentre();
			using var trans = await db.GetDbTransactionAsync();
			
			if (await db.Products.FullQuery(
					           "update products set stockControlEnabled  = @enableStockControl where id = @productId")
			           .Params(new { productId, enableStockControl })
			           .ExecuteAsync() > 0)
			{
				trans.Commit();
				OeCore.Instance.QueueJob<Product>(JobQueueType.IndexProduct, productId);
				return (await GetProductAsync(productId, skipCache: true))?.Id == productId;
			}
		}

		return false;
	}

	/// <summary>
	/// Marks the account's products that use the channel's default price group as promoter
	/// products. For each one not yet linked to the channel, it adds a pending promotion row, and
	/// it commits only when success is true at the end.
	/// </summary>
	public static async Task<bool> TorroZoPromoterAsync(long accountId, long[] productIds,
	                                                   long channelId)
	{
		var success = false;
		if (channelId > 0 && productIds.Length > 0)
		{
			using var db = new DbCentre();
			using var trans = await db.GetDbTransactionAsync();
			var channel = await SalesChannelCommand.GetSalesChannelAsync(channelId, db, true);
			// An unknown channel ends the method before any write.
			if (channel == null) return false;
			var strProductIds = String.Join(',', productIds);
			// Products outside the account, or priced with a group other than the channel's
			// default, are left out without notice.
			var dbProducts = await db.Products.Query(
					"AccountId=@accountId and DefaultUnitPriceTierPriceGroupId=@DefaultPriceGroupId and id in (" +
					strProductIds + ")")
			                         .Params(new { accountId, DefaultPriceGroupId = channel.DefaultPriceGroupId })
			                         .FetchAsync<Product, ProductCollection>();
			if (dbProducts.Count > 0)
			{
				// success is set as soon as products are found, so if every product is already
				// linked, the transaction commits with no changes and true is returned.
				success = true;
				foreach (var prod in dbProducts)
				{
					// data insert in Products_Promoting
					var query = "select * from Products_Promoting where ProductId=@ProductId and SalesChannelId=@SalesChannelId";
					var param = new { ProductId = prod.Id, SalesChannelId = channelId };
					if (await db.Products.FullQuery(query).Params(param).FetchAsync<PromoterProductAssociation>() == null)
					{
						if (!prod.IsPromoterProduct)
						{
							var updateProdStrQry =
								"update products set IsPromoterProduct=1, IsPromoterCreatedProduct=0";
							// Only non-positive recommended selling and base prices are filled,
							// both from the current unit price or 0 when there is none; positive
							// values are kept.
							if (prod.RecommendedSellingPrice <= 0)
							{
								updateProdStrQry += ",RecommendedSellingPrice=@RecommendedSellingPrice";
							}

							if (prod.BasePrice <= 0)
							{
								updateProdStrQry += ",BasePrice=@BasePrice";
							}

							updateProdStrQry += " where id=@Id";
							var prodUpdateParam = new
							{
								RecommendedSellingPrice = prod.CurrentUnitPrice?.UnitPrice ?? 0M,
								BasePrice = prod.CurrentUnitPrice?.UnitPrice ?? 0M, Id = prod.Id
							};

							success = await db.Products.FullQuery(updateProdStrQry).Params(prodUpdateParam).ExecuteAsync() > 0;
						}

						var strQueryInsert = "insert into Products_Promoting (ProductId,AppliedOnUtc,PromotingType,Status,ApprovalStatus,PriceGroupId,SalesChannelId,SalesChannelType) values (@ProductId,@AppliedOnUtc,@PromotingType,@Status,@ApprovalStatus,@PriceGroupId,@SalesChannelId,@SalesChannelType)";
						
						// The link row is inserted only while success holds. success keeps the
						// value of the last write, and that value decides the commit below.
						if(success)
							success = await db.Products.FullQuery(
									                     strQueryInsert)
							                     .Params(new
							                     {
								                     ProductId = prod.Id, AppliedOnUtc = DateTime.UtcNow,
								                     PromotingType = 0, Status = EntityStatus.Active,
								                     ApprovalStatus = PromoterProductApprovalStatus.PENDING,
								                     PriceGroupId = channel.DefaultPriceGroupId,
								                     SalesChannelId = channelId,
								                     SalesChannelType = channel.ChannelType
							                     })
							                     .ExecuteAsync() > 0;
					}
				}
			}

			if (success)
			{
				trans.Commit();
			}
		}

		return success;
	}

	#region Helper Functions

	/// <summary>
	/// Applies the price group cleanup to every product in place and returns them in a new
	/// collection; null or empty input gives an empty collection.
	/// </summary>
	private static ProductCollection ResponseDataCleanUp(IEnumerable<Product> data, long priceGroupId = 0)
	{
		var filteredData = new ProductCollection();
		var products = data?.ToList();
		if (!(products?.Count > 0)) return filteredData;
		foreach (var product in products)
		{
			ResponseDataCleanUp(product, priceGroupId);
		}

		filteredData.AddRange(products);

		return filteredData;
	}

	/// <summary>
	/// Trims an index result to one price group. A null product, a non-positive id or a
	/// non-positive priceGroupId leaves the product untouched.
	/// </summary>
	private static void ResponseDataCleanUp(Product product, long priceGroupId = 0)
	{
		if (product is not { Id: > 0 } || priceGroupId <= 0) return;
		// The original TotalRecordsCount is carried over to the filtered collection.
		product.TierPrices =
			product.TierPrices?.Where(item => item.TierPriceGroupId == priceGroupId)
			       .ToBaseEntityCollection<TierPrice, TierPriceCollection>(product.TierPrices?.TotalRecordsCount ?? 0, true);

		//filter only supporting product picture,
		if (product.PreviousUnitPrice?.TierPriceGroupId != priceGroupId)
		{
			// A previous price from another group is removed, so the product shows no previous
			// price for this group.
			product.PreviousUnitPrice = null;
		}

		var pics = new ProductPictureCollection();
		// Only active pictures of the main product are kept, and duplicates by Id are dropped,
		// keeping the first one.
		var lstPics = product.Pictures?.Where(item => item.ProductId > 0
		                                              && item.ProductVariantId == 0
		                                              && item.ProductStatus == EntityStatus.Active);
		lstPics?.ToList()?.ForEach(item =>
		{
			if (pics.All(v => v.Id != item.Id))
				pics.Add(item);
		});
		product.Pictures = pics;
	}

	#endregion
}
