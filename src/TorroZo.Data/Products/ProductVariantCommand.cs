/*
 * Reads and writes product variants, answering reads from a search index where it can and from SQL
 * otherwise. BuildProductVariantSearchQuery turns one filter object into two matching forms: a SQL
 * predicate with named parameters, and a NEST query with paging and sort. GetVariantsAsync tries
 * the index first; when it falls back to the database, it fills in each row through
 * FetchProductVariantDataAsync. The write methods run inside a DbCentre transaction and keep one
 * default variant per product. After commit they queue a SyncProduct job, and several re-read the
 * result with the cache skipped. ResponseDataCleanUp narrows tier prices to a price group and
 * drops unapproved or duplicate pictures and attribute values before data is returned.
 */
using System.Linq.Expressions;
using System.Text;
using Microsoft.Extensions.Logging;
using Nest;
using TorroZo.Common.Inventory;
using TorroZo.Common.Products;
using TorroZo.Common.Workflows;
using TorroZo.Data.Entities;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Products;

/// <summary>
/// Stateless: every method takes its inputs as arguments and opens its own DbCentre unless one is
/// passed in, so calls can run in any order.
/// </summary>
public static class ProductVariantCommand
{
    #region Commonly Used Services

    /// <summary>
    /// Puts a backslash before each character in the set below so a user-supplied term is read
    /// literally inside a query_string query, e.g. "a-b c" becomes "a\-b\ c". A null value throws
    /// at value.Length.
    /// </summary>
    private static string EscapeQueryStringTerm(string value)
    {
        // Twice the input length covers the worst case, where every character is escaped.
        var builder = new StringBuilder(value.Length * 2);
        foreach (var ch in value)
        {
            // The space is in the set so that a term with spaces stays one term instead of
            // splitting into several clauses.
            if ("\\+-=&|><!(){}[]^\"~*?:/ ".IndexOf(ch) >= 0)
            {
                builder.Append('\\');
            }

            builder.Append(ch);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Each filter branch adds to both the SQL text in Query (with values in ParamInput) and
    /// EsQueryContainer, so the database fallback and the index search both use every filter given.
    /// OrderBy with SortRequiredColumns is the SQL ordering, and EsQuerySorts is the index
    /// ordering. The two are set together in every sort branch.
    /// </summary>
    private static TorroZoEntitySearchDbQuery<ProductVariant> BuildProductVariantSearchQuery(
        ProductVariantQuery filters)
    {
        // ParamInput always carries every filter value, even ones whose clause is not added; the
        // SQL only refers to the parameters whose branch ran.
        var searchDbQueryObj = new TorroZoEntitySearchDbQuery<ProductVariant>
        {
            Query = string.Empty,
            EsQueryDescriptor = new QueryContainerDescriptor<ProductVariant>(),
            EsQueryContainer = new QueryContainer(),
            EsQuerySorts = [],
            ParamInput = new Dictionary<string, object>
            {
                {
                    nameof(filters.AccountId), filters.AccountId
                },
                {
                    nameof(filters.NameKeywords), filters.NameKeywords
                },
                {
                    nameof(filters.BarcodeOrSku), filters.BarcodeOrSku
                },
                {
                    "productId", filters.ProductId
                },
                {
                    "priceGroupId", filters.PriceGroupId
                },
            }
        };

        // The index name comes from the entity type, so every variant search hits the same default
        // index.
        searchDbQueryObj.EsSearchDescriptor = new SearchDescriptor<ProductVariant>()
            .Index(PlatformIndex.FindDefaultSearchIndexName(typeof(ProductVariant)));

        // PageIndex is zero-based: PageIndex 2 with PageSize 20 gives From 40, Size 20. A negative
        // index or a zero size falls back to the first 1000 hits.
        if (filters.PageIndex >= 0 && filters.PageSize > 0)
        {
            searchDbQueryObj.EsSearchDescriptor = searchDbQueryObj
                .EsSearchDescriptor
                .Size(filters.PageSize)
                .From(filters.PageIndex * filters.PageSize);
        }
        else
        {
            searchDbQueryObj.EsSearchDescriptor = searchDbQueryObj
                .EsSearchDescriptor
                .Size(1000)
                .From(0);
        }

        // This branch assigns Query rather than appending to it, so it has to run before every
        // other clause. Explicit statuses become their integer values joined by commas, for
        // example " status in (10,20) ". Without any, only rows in the Default status are
        // excluded.
        if (filters.Statuses?.Length > 0)
        {
            searchDbQueryObj.Query = $" status in ({string.Join(",", filters.Statuses.Select(c => (int)c))}) ";
            // The container starts empty, so the first &= leaves just this clause; each later &=
            // adds a further must-match condition.
            searchDbQueryObj.EsQueryContainer &= searchDbQueryObj.EsQueryDescriptor.Terms(t =>
                t.Field(f => f.Status).Terms(filters.Statuses));
        }
        else
        {
            searchDbQueryObj.Query += $" status != {(int)EntityStatus.Default}";
            searchDbQueryObj.EsQueryContainer &= searchDbQueryObj.EsQueryDescriptor.Bool(c =>
                c.MustNot(
                    q => q.Term(oSiteProduct => oSiteProduct.Status, (int)EntityStatus.Default)));
        }

        // A zero or negative AccountId or ProductId adds no clause, so that filter is skipped
        // rather than matching nothing.
        if (filters.AccountId > 0)
        {
            searchDbQueryObj.Query += " and accountId = @AccountId";
            searchDbQueryObj.EsQueryContainer =
                searchDbQueryObj.EsQueryContainer &
                searchDbQueryObj.EsQueryDescriptor.Term(c =>
                    c.AccountId, filters.AccountId);
        }

        if (filters.ProductId > 0)
        {
            searchDbQueryObj.Query += " and productId = @ProductId";
            searchDbQueryObj.EsQueryContainer =
                searchDbQueryObj.EsQueryContainer &
                searchDbQueryObj.EsQueryDescriptor.Term(c =>
                    c.ProductId, filters.ProductId);
        }

        // SQL matches the keywords as a name substring or as an exact sku or barcode. The index
        // instead splits on spaces, hyphens, underscores and quotes, wraps each escaped piece in
        // wildcards and requires all of them. For example "red-shirt" becomes "*red* AND *shirt*"
        // across name, sku and barcode.
        if (filters.NameKeywords.IsNotNullOrEmpty())
        {
            searchDbQueryObj.Query +=
                " and (name like '%' + @NameKeywords + '%' or sku = @NameKeywords or barcode = @NameKeywords)";
            var keywords = filters.NameKeywords.Split(new[] { ' ', '-', '_', '"', '\'' },
                                                         StringSplitOptions.RemoveEmptyEntries)
                                  .Select(c => $"*{EscapeQueryStringTerm(c)}*");
            var queryString = string.Join(" AND ", keywords);
            searchDbQueryObj.EsQueryContainer &= searchDbQueryObj.EsQueryDescriptor.QueryString(c =>
                c.Query(queryString)
                 .Fields(f => f.Fields("name", "sku", "barcode")));
        }

        // The exact sku or barcode match uses field-qualified query_string terms, with the value
        // escaped so characters such as '-' or '/' in a code stay literal.
        if (filters.BarcodeOrSku.IsNotNullOrEmpty())
        {
            searchDbQueryObj.Query +=
                " and (sku = @BarcodeOrSku or barcode = @BarcodeOrSku)";
            searchDbQueryObj.EsQueryContainer &= searchDbQueryObj.EsQueryDescriptor.QueryString(q =>
                q.Query($"sku:{EscapeQueryStringTerm(filters.BarcodeOrSku)} or " +
                            $"barcode:{EscapeQueryStringTerm(filters.BarcodeOrSku)} "));
        }

        // Default ordering. The SQL orders by status, sortOrder and newest first. The index starts
        // with createdOnUtc descending, and sortOrder is put in front of it after the switch.
        searchDbQueryObj.OrderBy = "status asc, sortOrder desc, CreatedOnUtc desc";
        searchDbQueryObj.SortRequiredColumns = "status, CreatedOnUtc";
        searchDbQueryObj.EsQuerySorts.Add(new FieldSort
        {
            Field = "createdOnUtc",
            Order = SortOrder.Descending
        });
        // The sort key is lowercased and trimmed, so "  Name_ASC " selects name ascending. Each
        // recognised key replaces OrderBy, SortRequiredColumns and EsQuerySorts outright, which
        // drops the default status and sortOrder SQL ordering. Unrecognised keys fall to default,
        // which means newest created first.
        if (filters.Sort.IsNotNullOrEmpty())
        {
            switch (filters.Sort.ToLower().Trim())
            {
                case "updatedonutc_asc":
                case "updatedonutc_ascending":
                case "updatedon_asc":
                case "updatedon_ascending":
                {
                    searchDbQueryObj.OrderBy = "UpdatedOnUtc asc";
                    searchDbQueryObj.SortRequiredColumns = "UpdatedOnUtc";
                    searchDbQueryObj.EsQuerySorts = new List<ISort>
                    {
                        new FieldSort
                        {
                            Field = "updatedOnUtc",
                            Order = SortOrder.Ascending
                        }
                    };
                    break;
                }
                case "updatedonutc_desc":
                case "updatedonutc_descending":
                case "updatedon_desc":
                case "updatedon_descending":
                {
                    searchDbQueryObj.OrderBy = "UpdatedOnUtc desc";
                    searchDbQueryObj.SortRequiredColumns = "UpdatedOnUtc";
                    searchDbQueryObj.EsQuerySorts = new List<ISort>
                    {
                        new FieldSort
                        {
                            Field = "updatedOnUtc",
                            Order = SortOrder.Descending
                        }
                    };
                    break;
                }
                case "createdonutc_asc":
                case "createdonutc_ascending":
                case "createdon_asc":
                case "createdon_ascending":
                {
                    searchDbQueryObj.OrderBy = "CreatedOnUtc asc";
                    searchDbQueryObj.SortRequiredColumns = "CreatedOnUtc";
                    searchDbQueryObj.EsQuerySorts = new List<ISort>
                    {
                        new FieldSort
                        {
                            Field = "createdOnUtc",
                            Order = SortOrder.Ascending
                        }
                    };
                    break;
                }
                case "createdonutc_desc":
                case "createdonutc_descending":
                case "createdon_desc":
                case "createdon_descending":
                {
                    searchDbQueryObj.OrderBy = "CreatedOnUtc desc";
                    searchDbQueryObj.SortRequiredColumns = "CreatedOnUtc";
                    searchDbQueryObj.EsQuerySorts = new List<ISort>
                    {
                        new FieldSort
                        {
                            Field = "createdOnUtc",
                            Order = SortOrder.Descending
                        }
                    };
                    break;
                }
                case "name_desc":
                case "name_descending":
                {
                    searchDbQueryObj.OrderBy = nameof(ProductVariant.Name) + " desc";
                    searchDbQueryObj.SortRequiredColumns = nameof(ProductVariant.Name);
                    searchDbQueryObj.EsQuerySorts = new List<ISort>
                    {
                        new FieldSort
                        {
                            Field = "name",
                            Order = SortOrder.Descending
                        }
                    };
                    break;
                }
                case "name_asc":
                case "name_ascending":
                {
                    searchDbQueryObj.OrderBy = nameof(ProductVariant.Name) + " asc";
                    searchDbQueryObj.SortRequiredColumns = nameof(ProductVariant.Name);
                    searchDbQueryObj.EsQuerySorts = new List<ISort>
                    {
                        new FieldSort
                        {
                            Field = "name",
                            Order = SortOrder.Ascending
                        }
                    };
                    break;
                }
                default:
                {
                    searchDbQueryObj.OrderBy = "CreatedOnUtc desc";
                    searchDbQueryObj.SortRequiredColumns = "CreatedOnUtc";
                    searchDbQueryObj.EsQuerySorts = new List<ISort>
                    {
                        new FieldSort
                        {
                            Field = "createdOnUtc",
                            Order = SortOrder.Descending
                        }
                    };
                    break;
                }
            }
        }

        // Inserting at position 0 makes sortOrder descending the primary index sort for every
        // request, with the chosen sort as tie-breaker. SortRequiredColumns gains SortOrder as
        // well; OrderBy keeps the value chosen above.
        searchDbQueryObj.EsQuerySorts.Insert(0, new FieldSort
        {
            Field = "sortOrder",
            Order = SortOrder.Descending
        });
        searchDbQueryObj.SortRequiredColumns += ", SortOrder";

        // Attaches the combined filter and replays EsQuerySorts in list order. Only Ascending is
        // checked, so any other order value sorts descending.
        searchDbQueryObj.EsSearchDescriptor = searchDbQueryObj.EsSearchDescriptor
                                                              .Query(q => searchDbQueryObj.EsQueryContainer)
                                                              .Sort(ds =>
                                                                    {
                                                                        foreach (var sort in
                                                                                 searchDbQueryObj.EsQuerySorts)
                                                                        {
                                                                            if (sort.Order == SortOrder.Ascending)
                                                                            {
                                                                                ds.Ascending(sort.SortKey);
                                                                            }
                                                                            else
                                                                            {
                                                                                ds.Descending(sort.SortKey);
                                                                            }
                                                                        }

                                                                        return ds;
                                                                    });

        return searchDbQueryObj;
    }

    #endregion


    #region Commonly Used Services

    /// <summary>
    /// Returns an empty collection unless ProductId or AccountId is positive. Unless SkipCache is
    /// set, a valid index response is returned straight away, even with zero hits. An invalid
    /// response, or SkipCache, sends the request to the database path, which loads full related
    /// data per row.
    /// </summary>
    public static async Task<ProductVariantCollection> GetVariantsAsync(
        ProductVariantQuery filters)
    {
        var result = new ProductVariantCollection();
        // With null filters both lifted comparisons are false, so the method returns here and
        // filters is non-null from this point on.
        if (!(filters?.ProductId > 0) && !(filters?.AccountId > 0))
        {
            return result;
        }

        var query = BuildProductVariantSearchQuery(filters);

        if (!filters.SkipCache)
        {
            var infoIndex =
                await OeCore.Instance.Elastic.SearchAsync<ProductVariant>(query.EsSearchDescriptor);
            // TotalRecordsCount comes from the index's hit total, not from the page size, so
            // callers can page over the full match count.
            if (infoIndex.IsValid)
            {
                result.TotalRecordsCount = infoIndex.Total;
                result.AddRange(
                    ResponseDataCleanUp(infoIndex.Documents, filters.PriceGroupId.GetValueOrDefault()));
                return result;
            }
        }

        // The database page uses the caller's PageIndex and PageSize as given, not the 1000-row
        // fallback of the index path. The builder always sets OrderBy, so the "sortOrder desc"
        // fallback applies only if that string is empty.
        using var db = new DbCentre();
        var infoDb = await db.ProductVariants.Query(query.Query)
                             .Params(query.ParamInput)
                             .Paginated(filters.PageIndex,
                                        filters.PageSize,
                                        query.OrderBy.IsNotNullOrEmpty() ? query.OrderBy : "sortOrder desc")
                             .FetchAsync<ProductVariant, ProductVariantCollection>();

        if (infoDb?.Count > 0)
        {
            result.TotalRecordsCount = infoDb.TotalRecordsCount;
            // Each row is filled in one at a time on the same connection. A row whose refetch
            // comes back with a different Id is dropped. On a non-SkipCache fallback, production
            // queues a product sync for each variant, while other environments write the variant
            // to the index directly so the next read can hit it.
            foreach (var variant in infoDb)
            {
                var productVariant = await FetchProductVariantDataAsync(variant, db);
                if (productVariant?.Id == variant.Id)
                {
                    result.Add(productVariant);
                    if (!filters.SkipCache)
                    {
                        if (OeCore.Instance.IsInProduction)
                        {
                            OeCore.Instance.QueueJob<Product>(JobQueueType.SyncProduct,
                                                              variant.ProductId);
                        }
                        else
                        {
                            await PlatformIndex.IndexItAsync(productVariant);
                        }
                    }
                }
            }

            // The collection returned by ResponseDataCleanUp is ignored on purpose: the cleanup
            // changes each variant object, and those same objects are already in result.
            ResponseDataCleanUp(result, filters.PriceGroupId.GetValueOrDefault());
        }

        return result;
    }

    /// <summary>
    /// Loads a variant by id and then fills in its related data. newDb is always created and
    /// disposed, but it is used only when the caller passed no connection. priceGroupId narrows the
    /// tier prices that are loaded.
    /// </summary>
    private static async Task<ProductVariant> FetchProductVariantDataAsync(
        long productVariantId, DbCentre db = null, long priceGroupId = default)
    {
        if (productVariantId <= 0)
        {
            return null;
        }

        // With a caller-supplied db, the using still disposes only newDb, leaving the caller's
        // connection open for its own later statements.
        using var newDb = new DbCentre();
        db ??= newDb;
        var info = await db.ProductVariants.Query("id = @productVariantId")
                           .Params(new { productVariantId })
                           .FetchAsync<ProductVariant>();
        if (info?.Id > 0)
        {
            return await FetchProductVariantDataAsync(info, db, priceGroupId);
        }

        return null;
    }

    /// <summary>
    /// Fills measure units, tier prices, assigned and previous price, pictures and attribute values
    /// onto the given variant, changing that object and returning it. A null variant or one without
    /// a positive Id is returned as is. Otherwise db must be non-null.
    /// </summary>
    public static async Task<ProductVariant> FetchProductVariantDataAsync(ProductVariant variant,
                                                                          DbCentre db,
                                                                          long tierPriceGroupId = 0)
    {
        if (variant?.Id > 0)
        {
            // The base unit is the product-level unit flagged as base. The stock unit is the
            // product unit whose measure unit matches the variant's DefaultStockMeasureUnitId;
            // either stays null when no row matches.
            variant.BaseMeasureUnit = await db.ProductMeasureUnits.Query(
                                                  " ProductId = @productId and isBaseUnit = 1")
                                              .Params(new { productId = variant.ProductId })
                                              .FetchAsync<ProductMeasureUnit>();

            variant.StockMeasureUnit = await db.ProductMeasureUnits.Query(
                                                   " ProductId = @productId and " +
                                                       "measureUnitId = @defaultStockMeasureUnitId")
                                               .Params(new
                                               {
                                                   productId = variant.ProductId,
                                                   variant.DefaultStockMeasureUnitId
                                               })
                                               .FetchAsync<ProductMeasureUnit>();

            // isnull(productVariantId,@Id)=@Id matches both prices tied to this variant and
            // product-wide prices with a null variant id. The group clause is added only for a
            // positive group id.
            var queryTierPriceText = " productId = @productId and isnull(productVariantId,@Id)= @Id and status=10 ";
            if (tierPriceGroupId > 0)
            {
                queryTierPriceText += " and tierPriceGroupId = @tierPriceGroupId";
            }

            variant.TierPrices = await db.TierPrices.Query(
                                             queryTierPriceText)
                                         .Params(new
                                         {
                                             productId = variant.ProductId,
                                             variant.Id,
                                             tierPriceGroupId
                                         })
                                         .FetchAsync<TierPrice, TierPriceCollection>();

            // Only a price tied to this exact variant can become AssignedUnitPrice. Product-wide
            // rows have a null ProductVariantId and never match, so a variant priced only at
            // product level keeps it null.
            if (variant.TierPrices?.Count > 0)
            {
                variant.AssignedUnitPrice = variant.TierPrices
                                                   .FirstOrDefault(p => p.ProductVariantId == variant.Id);
            }

            // Skipped when a previous price is already present. Otherwise it reads the newest
            // Update-type history entry (one row, highest Id first) for tier prices tied to this
            // variant, with the same optional group filter.
            if (!(variant.PreviousUnitPrice?.Id > 0))
            {
                var queryTierPriceHistoryText = " tierPriceId in (select id from TierPrices where productId = @productId and productVariantId=@Id and status = 10) and status = 10 and priceChangeType=@priceChangeType";
                if (tierPriceGroupId > 0)
                {
                    queryTierPriceHistoryText +=
                        " and tierPriceGroupID = @tierPriceGroupId";
                }

                var historyPriceCollection =
                    await db.TierPriceHistories.Query(queryTierPriceHistoryText)
                            .Params(new
                            {
                                variant.Id,
                                productId = variant.ProductId,
                                PriceChangeType = TierPriceChangeType.Update,
                                tierPriceGroupId
                            })
                            .Paginated(0, 1, $"{nameof(TierPriceHistory.Id)} desc")
                            .FetchAsync<TierPriceHistory, TierPriceHistoryCollection>();

                var historyPrice = historyPriceCollection?.FirstOrDefault();
                if (historyPrice?.Id > 0)
                {
                    // The history row's tier price must also be among the prices loaded above; if
                    // group filtering left it out, no previous price is set. The previous price is
                    // derived from that tier price through a JSON round trip, then takes the
                    // history's unit price, logged time and currency.
                    var previousPrice =
                        variant.TierPrices?.FirstOrDefault(item => item.Id == historyPrice.TierPriceId);

                    if (previousPrice?.Id > 0)
                    {
                        variant.PreviousUnitPrice =
                            previousPrice.JsonSerialize().JsonDeserialize<TierPrice>();
                        variant.PreviousUnitPrice.UnitPrice = historyPrice.UnitPrice;
                        variant.PreviousUnitPrice.CreatedOnUtc = historyPrice.LoggedOnUtc;
                        variant.PreviousUnitPrice.CurrencyId = historyPrice.CurrencyId;
                        // Currency display fields are refreshed only when the history used a
                        // different currency from the current price. An unknown currency leaves
                        // them null and the exchange rate at 0.
                        if (previousPrice.CurrencyId != historyPrice.CurrencyId)
                        {
                            var previousPriceCurrency =
                                await CurrencyCommand.GetAccountCurrencyAsync(variant.AccountId,
                                                                              historyPrice.CurrencyId);
                            variant.PreviousUnitPrice.CurrencyDisplay = previousPriceCurrency?.Display;
                            variant.PreviousUnitPrice.CurrencyThreeLetterCode =
                                previousPriceCurrency?.ThreeLetterCode;
                            variant.PreviousUnitPrice.CurrencyExchangeRateToBaseCurrency =
                                previousPriceCurrency?.ExchangeRateToBaseCurrency ?? 0m;
                            variant.PreviousUnitPrice.BaseCurrencyDisplay =
                                previousPriceCurrency?.BaseCurrencyDisplay;
                        }
                    }
                }
            }

            // Pictures and attribute values are loaded with status filters here.
            // ResponseDataCleanUp filters them again on their product and variant status and
            // removes duplicate Ids.
            variant.Pictures = await db.ProductPictures.Query(
                                           " productId = @productId and productVariantId = @Id and status = 10")
                                       .Params(new
                                       {
                                           productId = variant.ProductId, variant.Id
                                       })
                                       .FetchAsync<ProductPicture, ProductPictureCollection>();

            variant.AttributeValues = await db.ProductAttributeValues.Query(
                                                  "productId = @productId and entityFieldStatus = 10 and productVariantId = @id and productStatus=10 and productVariantStatus = 10")
                                              .Params(new { productId = variant.ProductId, variant.Id })
                                              .FetchAsync<ProductAttributeValue,
                                                  ProductAttributeValueCollection>();
        }

        return variant;
    }

    /// <summary>
    /// Returns null unless the variant has a ProductId and a Name and at least one attribute value
    /// id. The new row is always Approved, and CreatedOnUtc is reset to now when it is not a valid
    /// SQL datetime. With existingDb, statements run on that connection and the caller commits.
    /// Without it, this method commits its own transaction.
    /// </summary>
    public static async Task<ProductVariant> CreateVariantAsync(ProductVariant productVariant,
                                                                long[] attributeValueIds,
                                                                DbCentre existingDb = null)
    {
        if (!(productVariant?.ProductId > 0)
            || productVariant.Name.IsNullOrEmpty()
            || attributeValueIds is not { Length: > 0 })
        {
            return null;
        }

        productVariant.Status = EntityStatus.Approved;

        if (!DateTimeUtils.IsValidSqlDateTime(productVariant.CreatedOnUtc))
        {
            productVariant.CreatedOnUtc = DateTime.UtcNow;
        }

        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        try
        {
            // When the product has no approved default variant, the new one becomes the default.
            // Any variant that ends up default first clears IsDefaultVariant on every row of the
            // product, so only the new row carries the flag.
            var firstVariant = await (existingDb ?? db).ProductVariants
                .Query("IsDefaultVariant=1 and ProductId=@ProductId and Status=@EntityStatus")
                .Params(new { productVariant.ProductId, EntityStatus = EntityStatus.Approved })
                .FetchAsync<ProductVariant>();
            if (!(firstVariant?.Id > 0))
            {
                productVariant.IsDefaultVariant = true;
            }

            if (productVariant.IsDefaultVariant)
            {
                // The dictionary maps the column to the parameter name, so the SET value comes
                // from IsDefaultVariant = false in the parameter object.
                await (existingDb ?? db).ProductVariants
                    .Update(new Dictionary<string, string>
                            {
                                { nameof(ProductVariant.IsDefaultVariant), nameof(ProductVariant.IsDefaultVariant) }
                            },
                            "ProductId = @ProductId and IsDefaultVariant = 1",
                            new { IsDefaultVariant = false, productVariant.ProductId })
                    .ExecuteAsync();
            }

            var newId = await (existingDb ?? db).ProductVariants.Insert(productVariant).ExecuteInsertAsync();
            if (newId > 0)
            {
                var success = true;
                // The && short-circuits, so after the first failed link insert the rest are not
                // run. With ids [5, 7, 9], if 7 inserts no row, then 9 is never tried, success is
                // false and the transaction is rolled back.
                foreach (var valueId in attributeValueIds)
                {
                    success = success &&
                                  await (existingDb ?? db).EntityFieldValuesInProductVariants.Insert(new ProductVariantValueAssociation
                                  {
                                      EntityId = newId,
                                      EntityFieldValueId = valueId
                                  })
                                  .ExecuteAsync() > 0;
                }

                if (success)
                {
                    if (existingDb is null)
                    {
                        transaction.Commit();
                    }

                    // Re-reads the stored row so the caller gets database-assigned values. The
                    // sync job is queued only when that re-read finds the new id.
                    productVariant = await (existingDb ?? db).ProductVariants.Query($"{nameof(ProductVariant.Id)} = @newId")
                                                             .Params(new { newId }).FetchAsync<ProductVariant>();
                    if (productVariant?.Id == newId)
                    {
                        OeCore.Instance.QueueJob<Product>(JobQueueType.SyncProduct,
                                                          productVariant.ProductId);
                    }

                    return productVariant;
                }
            }

            transaction.Rollback();
        }
        catch (Exception e)
        {
            // Any exception is logged under the insert-error event id and rolled back, and the
            // method returns null rather than throwing.
            RestmeDb.Logger?.LogError(OeCore.Presets.LogEventIds.Database.InsertError, e, e.Message);
            transaction.Rollback();
        }

        return null;
    }

    /// <summary>
    /// The index copy is used only when its Id matches; that copy is returned without price-group
    /// narrowing. The database path passes priceGroupId on to filter tier prices.
    /// </summary>
    public static async Task<ProductVariant> GetVariantAsync(long variantId,
                                                             long priceGroupId = 0,
                                                             DbCentre existingDb = null,
                                                             bool skipCache = false)
    {
        if (variantId <= 0)
        {
            return null;
        }

        if (!skipCache)
        {
            var cachedVariant =
                await PlatformIndex.GetFromIndexAsync<ProductVariant>(variantId);
            if (cachedVariant?.Id == variantId)
            {
                return cachedVariant;
            }
        }

        return await FetchProductVariantDataAsync(variantId, existingDb, priceGroupId);
    }

    /// <summary>
    /// Soft delete. The variant gets ToBeDeleted and loses its default flag, and its tier prices
    /// and picture file items are marked ToBeDeleted. Each step treats zero affected rows as
    /// success, so a variant with no prices or pictures still completes. A missing variant rolls
    /// back and returns false.
    /// </summary>
    public static async Task<bool> DeleteVariantAsync(long variantId)
    {
        if (variantId <= 0)
        {
            return false;
        }

        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        try
        {
            var variant = await db.ProductVariants.Query(@$"{nameof(ProductVariant.Id)} = @{nameof(variantId)}")
                                  .Params(new { variantId })
                                  .FetchAsync<ProductVariant>();
            if (variant?.Id == variantId)
            {
                var deleteInfo = await db.ExecuteAsync(
                    "update ProductVariants set status=@entityStatus, isDefaultVariant=0 where id=@variantId",
                    new
                    {
                        variantId,
                        entityStatus = EntityStatus.ToBeDeleted
                    });
                var exeResult = deleteInfo >= 0;
                if (exeResult)
                {
                    exeResult = await db.TierPrices
                                        .FullQuery(
                                             "update TierPrices set status=@entityStatus where ProductVariantId=@variantId")
                                        .Params(new
                                        {
                                            variantId,
                                            entityStatus = EntityStatus.ToBeDeleted
                                        })
                                        .ExecuteAsync() >= 0;
                }

                if (exeResult)
                {
                    exeResult = await db.ProductPictures
                                        .FullQuery(
                                      "update FileItems set status = @entityStatus where id " +
                                          "in (select fileItemId from FileItems_ProductPictures where productVariantId=@variantId)")
                                        .Params(new
                                        {
                                            variantId, entityStatus = EntityStatus.ToBeDeleted
                                        })
                                        .ExecuteAsync() >= 0;
                }

                // variant was loaded before the update, so IsDefaultVariant here is the old flag.
                // When it was the default, the approved variant of the same product with the
                // lowest other id takes over. If there is none, the subquery yields null and no
                // row changes.
                if (exeResult && variant.IsDefaultVariant)
                {
                    await db.ExecuteAsync(
                        "update ProductVariants set isDefaultVariant=1 where Id=(select min(id) from ProductVariants pc where pc.id <> @variantId and pc.ProductId=@productId and pc.status=@EntityStatus)",
                        new
                        {
                            variantId,
                            variant.ProductId,
                            EntityStatus = EntityStatus.Approved
                        });
                }

                // The sync job is queued only after the commit, so the product sync runs against
                // the committed state.
                if (exeResult)
                {
                    transaction.Commit();
                    OeCore.Instance.QueueJob<Product>(JobQueueType.SyncProduct,
                                                      variant.ProductId);
                    return true;
                }
            }

            transaction.Rollback();
            return false;
        }
        catch (Exception e)
        {
            if (e != null)
            {
                // Update failures are logged under the update-error event id, the transaction is
                // rolled back and false is returned.
                RestmeDb.Logger?.LogError(OeCore.Presets.LogEventIds.Database.UpdateError, e, e.Message);
            }

            transaction.Rollback();
        }

        return false;
    }

    /// <summary>
    /// Requires Id, ProductId and Name, forces Approved and writes the whole row by Id. The scalar
    /// query returns the id of another approved default variant of the product. If that is not
    /// positive, this variant becomes default. If this variant is default and another is too, the
    /// other's flag is cleared: sending variant 12 as default while 10 is default leaves only 12
    /// flagged.
    /// </summary>
    public static async Task<ProductVariant> UpdateVariantAsync(ProductVariant variant,
                                                                long[] attributeValueIds = null)
    {
        if (!(variant?.Id > 0) || variant.ProductId <= 0 || variant.Name.IsNullOrEmpty())
        {
            return null;
        }

        variant.Status = EntityStatus.Approved;

        using var db = new DbCentre();
        using var transaction = await db.GetDbTransactionAsync();
        try
        {
            var hasDefaultVariant = await db.ProductVariants
                .FullQuery(
                    $"select id from {nameof(ProductVariant)}s where {nameof(ProductVariant.IsDefaultVariant)}=1 and {nameof(ProductVariant.ProductId)}=@{nameof(ProductVariant.ProductId)} and {nameof(ProductVariant.Status)}=@{nameof(EntityStatus)} and {nameof(ProductVariant.Id)} <> @Id")
                .Params(new
                {
                    variant.ProductId, variant.Id, EntityStatus = EntityStatus.Approved
                })
                .ExecuteScalarAsync<long>();

            if (hasDefaultVariant <= 0)
            {
                variant.IsDefaultVariant = true;
            }

            var updateInfo = await db.ProductVariants.Update(variant, "Id=@Id").ExecuteAsync();
            if (updateInfo > 0)
            {
                if (variant.IsDefaultVariant && hasDefaultVariant > 0)
                {
                    var removeOldDefault = db.ProductVariants
                        .Update(new Dictionary<string, string>
                                {
                                    { nameof(ProductVariant.IsDefaultVariant), nameof(ProductVariant.IsDefaultVariant) }
                                },
                                $"{nameof(ProductVariant.ProductId)} = @{nameof(ProductVariant.ProductId)} and " +
                                    $"{nameof(ProductVariant.IsDefaultVariant)} = 1 and " +
                                    $"{nameof(ProductVariant.Id)} <> @{nameof(ProductVariant.Id)}",
                                new
                                {
                                    IsDefaultVariant = false, variant.ProductId, variant.Id
                                });
                    await removeOldDefault.ExecuteAsync();
                }

                var success = true;
                // Attribute links are replaced only when ids are supplied: all links for the
                // variant are deleted, then each id is inserted, stopping at the first failure. A
                // null or empty array leaves the links untouched.
                if (attributeValueIds?.Length > 0)
                {
                    success = await db.EntityFieldValuesInProductVariants.FullQuery(
                                "delete from EntityFieldValues_ProductVariant where EntityId=@variantId")
                            .Params(new
                            {
                                variantId = variant.Id
                            }).ExecuteAsync() >= 0;
                    foreach (var valueId in attributeValueIds)
                    {
                        success = success && await db.EntityFieldValuesInProductVariants
                                                     .Insert(new ProductVariantValueAssociation
                                                     {
                                                         EntityId = variant.Id,
                                                         EntityFieldValueId = valueId
                                                     }).ExecuteAsync() > 0;
                    }
                }

                if (success)
                {
                    // After commit the variant is reloaded from the database, skipping the index,
                    // on the same connection. The price group taken from CurrentUnitPrice narrows
                    // the reloaded tier prices.
                    transaction.Commit();
                    variant =
                        await GetVariantAsync(variant.Id, variant.CurrentUnitPrice?.TierPriceGroupId ?? 0, db,
                                              true);
                    OeCore.Instance.QueueJob<Product>(JobQueueType.SyncProduct, variant.ProductId);

                    return variant;
                }
            }

            transaction.Rollback();
        }
        catch (Exception e)
        {
            RestmeDb.Logger?.LogError(OeCore.Presets.LogEventIds.Database.InsertError, e, e.Message);
            transaction.Rollback();
        }

        return null;
    }

    /// <summary>
    /// Default is rejected. ToBeDeleted and Deleted go through the soft delete, and on success the
    /// row is re-read from the database, so the stored status is returned. If the delete fails,
    /// execution continues into the plain status update below. A status equal to the current one
    /// returns the loaded row without writing.
    /// </summary>
    public static async Task<ProductVariant> ChangeVariantStatusAsync(long variantId,
                                                                      EntityStatus newStatus)
    {
        if (variantId <= 0 || newStatus == EntityStatus.Default)
        {
            return null;
        }

        if (variantId > 0 &&
                (newStatus == EntityStatus.ToBeDeleted || newStatus == EntityStatus.Deleted))
        {
            var exeDelete = await DeleteVariantAsync(variantId);
            if (exeDelete)
            {
                return await GetVariantAsync(variantId, skipCache: true);
            }
        }


        using var db = new DbCentre();
        var variant = await db.ProductVariants.Query($"{nameof(ProductVariant.Id)} = @{nameof(variantId)}")
                              .Params(new { variantId })
                              .FetchAsync<ProductVariant>();
        if (variant?.Id != variantId)
        {
            return null;
        }

        if (variant.Status == newStatus)
        {
            return variant;
        }

        variant.Status = newStatus;
        variant.UpdatedOnUtc = DateTime.UtcNow;
        // An early return inside the try leaves the transaction uncommitted; finally disposes it
        // either way.
        var transaction = await db.GetDbTransactionAsync();
        try
        {
            var updateInfo = await db.ProductVariants.Update(variant).ExecuteAsync();
            if (updateInfo <= 0)
            {
                return null;
            }

            // Runs whenever the variant holds the default flag, whatever the new status. The first
            // approved non-default variant returned, with no ordering given, takes the flag and
            // this variant drops it. With no such variant, this one stays default.
            if (variant.IsDefaultVariant)
            {
                var oldVariant =
                    await db.ProductVariants.Query(
                                "ProductId = @ProductId and status=10 and isDefaultVariant=0")
                            .Params(new { variant.ProductId })
                            .FetchAsync<ProductVariant>();
                if (oldVariant?.Id > 0)
                {
                    oldVariant.IsDefaultVariant = true;
                    await db.ProductVariants.Update(oldVariant, "Id=@Id").ExecuteAsync();
                    variant.IsDefaultVariant = false;
                    await db.ProductVariants.Update(variant, "Id=@Id").ExecuteAsync();
                }
            }

            transaction.Commit();
            OeCore.Instance.QueueJob<Product>(JobQueueType.SyncProduct, variant.ProductId);
            // The returned row comes from a fresh database read of the whole product's variants,
            // skipping the index; the result is null if this variant is not in that page.
            var updatedRow = await GetVariantsAsync(new ProductVariantQuery
            {
                ProductId = variant.ProductId, SkipCache = true
            });
            return updatedRow?.FirstOrDefault(item => item.Id == variant.Id);
        }
        finally
        {
            transaction.Dispose();
        }
    }

    /// <summary>
    /// Sets the variant's ForceOutOfStock flag with a full-row update. An unchanged value returns
    /// the loaded row without writing. After commit and sync queueing, the method returns the row
    /// re-read from the database through GetVariantsAsync.
    /// </summary>
    public static async Task<ProductVariant> ForceVariantStockAsync(long variantId,
                                                                    bool forceOutOfStock)
    {
        if (variantId <= 0)
        {
            return null;
        }

        using var db = new DbCentre();
        var variant = await db.ProductVariants.Query($"{nameof(ProductVariant.Id)} = @{nameof(variantId)}")
                              .Params(new { variantId })
                              .FetchAsync<ProductVariant>();
        if (variant?.Id != variantId)
        {
            return null;
        }

        if (variant.ForceOutOfStock == forceOutOfStock)
        {
            return variant;
        }

        variant.ForceOutOfStock = forceOutOfStock;

        var transaction = await db.GetDbTransactionAsync();
        try
        {
            var updateInfo = await db.ProductVariants.Update(variant).ExecuteAsync();
            if (updateInfo <= 0)
            {
                return null;
            }

            transaction.Commit();
            OeCore.Instance.QueueJob<Product>(JobQueueType.SyncProduct, variant.ProductId);

            var updatedRow = await GetVariantsAsync(new ProductVariantQuery
            {
                ProductId = variant.ProductId, SkipCache = true
            });
            return updatedRow?.FirstOrDefault(item => item.Id == variant.Id);
        }
        finally
        {
            transaction.Dispose();
        }
    }

    /// <summary>
    /// Removes one variant-to-attribute-value link. It returns true only when the variant exists
    /// and at least one link row was deleted. Every other path returns false with the transaction
    /// disposed uncommitted.
    /// </summary>
    public static async Task<bool> DeleteVariantAttributeValueAsync(long variantId,
                                                                    long entityFieldValueId)
    {
        if (variantId <= 0 || entityFieldValueId <= 0)
        {
            return false;
        }

        using var db = new DbCentre();
        var transaction = await db.GetDbTransactionAsync();
        try
        {
            var variant = await db.ProductVariants
                                  .Query($"{nameof(ProductVariant.Id)} = @variantID")
                                  .Params(new { variantId })
                                  .FetchAsync<ProductVariant>();
            if (variant?.Id == variantId)
            {
                if (await db.EntityFieldValuesInProductVariants
                            .Delete("EntityId=@variantId and EntityFieldValueId=@entityFieldValueId")
                            .Params(new { variantId, entityFieldValueId })
                            .ExecuteAsync() > 0)
                {
                    transaction.Commit();
                    OeCore.Instance.QueueJob<Product>(JobQueueType.SyncProduct, variant.ProductId);

                    return true;
                }
            }
        }
        finally
        {
            transaction.Dispose();
        }

        return false;
    }

    /// <summary>
    /// Adds one variant-to-attribute-value link and commits. It then calls
    /// GetProductAttributeValuesAsync with skipCache true only for its side effect: that call reads
    /// the values from the database and rewrites the index entry for this product and variant.
    /// </summary>
    public static async Task<bool> AddVariantAttributeValueAsync(long productVariantId,
                                                                 long entityFieldValueId)
    {
        if (productVariantId <= 0 || entityFieldValueId <= 0)
        {
            return false;
        }

        using var db = new DbCentre();
        var transaction = await db.GetDbTransactionAsync();
        try
        {
            var productVariant = await db.ProductVariants.Query($"{nameof(ProductVariant.Id)} = @productVariantId")
                                         .Params(new { productVariantId }).FetchAsync<ProductVariant>();
            if (productVariant?.Id == productVariantId)
            {
                var exeResult = await db.EntityFieldValuesInProductVariants.Insert(
                                            new ProductVariantValueAssociation
                                            {
                                                EntityFieldValueId = entityFieldValueId,
                                                EntityId = productVariantId
                                            })
                                        .ExecuteAsync();
                if (exeResult <= 0)
                {
                    return false;
                }

                transaction.Commit();
                await GetProductAttributeValuesAsync(productVariant.ProductId, productVariant.Id, true);
                return true;
            }
        }
        finally
        {
            transaction.Dispose();
        }

        return false;
    }

    /// <summary>
    /// At least one id must be positive; otherwise an empty collection is returned. The index key
    /// is built from both ids. Count &gt;= 0 holds for any non-null collection, so an indexed empty
    /// list is returned as is and only a null result reaches the database.
    /// </summary>
    public static async Task<ProductAttributeValueCollection> GetProductAttributeValuesAsync(
        long productId, long variantId = 0, bool skipCache = false)
    {
        if (productId > 0 || variantId > 0)
        {
            var result = skipCache
                             ? null
                             : await PlatformIndex
                                    .GetFromIndexAsync<ProductAttributeValue, ProductAttributeValueCollection>(
                                         ProductAttributeValueCollection
                                             .GetProductAttributeValuesByProduct(productId, variantId));
            if (result?.Count >= 0)
            {
                return result;
            }

            using var db = new DbCentre();
            // Rows with a null product or variant status count as status 10, and the id clauses
            // use ISNULL(...,0). So productId 0 with variantId 8 filters only by variant, and
            // productId 3 with variantId 0 filters only by product.
            var query = " status = @EntityStatus and " +
                "ISNULL(productStatus,10) = 10 and " +
                "ISNULL(productVariantStatus," +
                "10)=10";


            if (productId > 0)
            {
                query += " and ISNULL(productId,0) = @productId ";
            }

            if (variantId > 0)
            {
                query += " and ISNULL(productVariantId,0) = @variantId";
            }

            result = await db.ProductAttributeValues.Query(query)
                             .Params(new { productId, variantId, EntityStatus = EntityStatus.Approved })
                             .FetchAsync<ProductAttributeValue, ProductAttributeValueCollection>();
            // Any non-null result, even an empty one, is written back under the same key, so later
            // calls for these ids are served from the index.
            if (result?.Count >= 0)
            {
                await PlatformIndex.IndexItAsync(result,
                                                 ProductAttributeValueCollection
                                                    .GetProductAttributeValuesByProduct(productId, variantId));
            }

            return result;
        }

        return new ProductAttributeValueCollection();
    }

    /// <summary>
    /// Runs every create, delete and default fix on one connection and one transaction. Passing db
    /// into CreateVariantAsync makes it skip its own commit. Returns the product's variants freshly
    /// read from the database on success, or an empty collection on any failure or when there is
    /// nothing to do.
    /// </summary>
    public static async Task<ProductVariantCollection> RegenerateVariantsAsync(long productId,
        Dictionary<ProductVariant, long[]> newVariants,
        List<ProductVariant> variantsToDelete)
    {
        if (productId > 0 && (newVariants?.Count > 0 || variantsToDelete?.Count > 0))
        {
            var success = true;
            using var db = new DbCentre();
            using var transaction = await db.GetDbTransactionAsync();
            var result = new ProductVariantCollection();
            if (newVariants?.Count > 0)
            {
                foreach (var (key, value) in newVariants)
                {
                    // CreateVariantAsync is awaited before the && check, so later variants are
                    // still created after a failure. Their results are not added, and the final
                    // rollback path still applies because success stays false.
                    var productVariant = await CreateVariantAsync(key, value, db);
                    success = success && productVariant?.Id > 0;
                    if (success)
                    {
                        result.Add(productVariant);
                    }
                }
            }

            if (variantsToDelete?.Count > 0 && success)
            {
                foreach (var variant in variantsToDelete)
                {
                    // Deletion here only sets ToBeDeleted through a full-row update of the object
                    // passed in. Unlike DeleteVariantAsync, it does not touch tier prices,
                    // pictures or default flags.
                    variant.Status = EntityStatus.ToBeDeleted;
                    success = success && await db.ProductVariants.Update(variant).ExecuteAsync() > 0;
                }
            }

            if (success)
            {
                var defaultVariant =
                    await db.ProductVariants.Query(
                                "ProductId = @productId and status = 10 and isDefaultVariant = 1")
                            .Params(new { productId }).FetchAsync<ProductVariant>();

                // If no approved default exists after the changes, the first newly created variant
                // becomes default. Failing that, any approved variant of the product is used. With
                // neither, the commit still goes ahead without a default.
                if (!(defaultVariant?.Id > 0))
                {
                    defaultVariant = result.FirstOrDefault() ?? await db.ProductVariants
                        .Query("ProductId = @productId and status = 10").Params(new { productId }).FetchAsync<ProductVariant>();
                    if (defaultVariant?.Id > 0)
                    {
                        defaultVariant.IsDefaultVariant = true;
                        success = success && await db.ProductVariants.Update(defaultVariant).ExecuteAsync() > 0;
                    }
                }

                if (success)
                {
                    transaction.Commit();
                    OeCore.Instance.QueueJob<Product>(JobQueueType.SyncProduct, productId);

                    return await GetVariantsAsync(new ProductVariantQuery
                    {
                        ProductId = productId, SkipCache = true
                    });
                }
            }
        }

        return new ProductVariantCollection();
    }

    /// <summary>
    /// Materialises the input once and cleans each variant in place. It returns a new collection
    /// holding those same objects. Null or empty input gives an empty collection.
    /// </summary>
    public static ProductVariantCollection ResponseDataCleanUp(
        IEnumerable<ProductVariant> data, long priceGroupId = 0)
    {
        var result = new ProductVariantCollection();
        var items = data?.ToList();
        if (!(items?.Count > 0))
        {
            return result;
        }

        foreach (var item in items)
        {
            ResponseDataCleanUp(item, priceGroupId);
        }

        result.AddRange(items);
        return result;
    }

    /// <summary>
    /// With a positive priceGroupId, tier prices are narrowed to that group only when at least one
    /// matches; otherwise the full list stays. With groups [1, 2, 2] and priceGroupId 2, two
    /// remain. With priceGroupId 3, all three stay. PreviousUnitPrice is cleared unless its group
    /// equals priceGroupId.
    /// </summary>
    public static ProductVariant ResponseDataCleanUp(ProductVariant variant, long priceGroupId = 0)
    {
        if (priceGroupId > 0)
        {
            var tierPrices =
                variant.TierPrices?.Where(item => item.TierPriceGroupId == priceGroupId).ToList();
            if (tierPrices?.Count > 0)
            {
                // The narrowed collection keeps the original TotalRecordsCount, not the count of
                // the filtered items.
                variant.TierPrices = tierPrices.ToBaseEntityCollection<TierPrice, TierPriceCollection>(
                    (variant.TierPrices?.TotalRecordsCount).GetValueOrDefault(), true);
            }

            if (variant.PreviousUnitPrice?.TierPriceGroupId != priceGroupId)
            {
                variant.PreviousUnitPrice = null;
            }
        }

        // Keeps only pictures whose product and variant status are Approved, and the first
        // occurrence of each Id. A null list becomes an empty collection, so callers never see
        // null Pictures after cleanup.
        var pics = new ProductPictureCollection();
        variant.Pictures?.Where(item
                                    => item.ProductStatus == EntityStatus.Approved
                                    && item.ProductVariantStatus == EntityStatus.Approved)
               .ToList()?.ForEach(item =>
                                  {
                                      if (pics.All(v => v.Id != item.Id))
                                      {
                                          pics.Add(item);
                                      }
                                  });
        variant.Pictures = pics;

        // Attribute values also need their own status Approved, besides product and variant
        // status, and are kept once per Id in original order. A null list becomes an empty
        // collection.
        var attributeValues = new ProductAttributeValueCollection();
        variant.AttributeValues?.Where(item => item.Status == EntityStatus.Approved
                                            && item.ProductStatus == EntityStatus.Approved
                                            && item.ProductVariantStatus == EntityStatus.Approved)
               .ToList()?.ForEach(item =>
                                  {
                                      if (attributeValues.All(v => v.Id != item.Id))
                                      {
                                          attributeValues.Add(item);
                                      }
                                  });
        variant.AttributeValues = attributeValues;

        return variant;
    }

    #endregion
}
