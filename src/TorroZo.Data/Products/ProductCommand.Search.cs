/*
 * Turns one product filter into a SQL condition and an Elasticsearch request that apply the same
 * filters, so a caller can run either source. Each filter that is set adds one SQL condition and
 * one search clause, and all of them are combined with and. A filter left at zero, null or empty
 * adds nothing to either side.
 */
using Nest;
using TorroZo.Common.Products;

namespace TorroZo.Data.Products;

public static partial class ProductCommand
{
	// The database condition and the search engine request of a product search.
	private static TorroZoEntitySearchDbQuery<Product> BuildProductSearchQuery(ProductQuery filters)
	{
		// The keys are the @ names used by the SQL conditions below; the id list is written into
		// the SQL text, so it has no entry here.
		var searchDbQueryObj = new TorroZoEntitySearchDbQuery<Product>
		{
			EsQueryDescriptor = new QueryContainerDescriptor<Product>(),
			EsQueryContainer = new QueryContainer(),
			ParamInput = new Dictionary<string, object>
			{
				{ nameof(filters.QueryingAccountId), filters.QueryingAccountId },
				{ nameof(filters.NameKeywords), filters.NameKeywords },
				{ nameof(filters.ProductCategoryId), filters.ProductCategoryId }
			}
		};
		var conditions = new List<string>();

		// An account id of zero or less adds no account filter, so products of every account
		// match.
		if (filters.QueryingAccountId > 0)
		{
			conditions.Add("accountId = @QueryingAccountId");
			searchDbQueryObj.EsQueryContainer &=
				searchDbQueryObj.EsQueryDescriptor.Term(p => p.AccountId, filters.QueryingAccountId);
		}

		// A null or empty id array adds no filter, so it means any product rather than none.
		if (filters.ProductIds?.Length > 0)
		{
			conditions.Add($"id in ({string.Join(",", filters.ProductIds)})");
			searchDbQueryObj.EsQueryContainer &=
				searchDbQueryObj.EsQueryDescriptor.Terms(t => t.Field(p => p.Id).Terms(filters.ProductIds));
		}

		// The SQL matches part of the name or the exact sku or barcode; the search request runs a
		// multi-match query over the same three fields, so the two sides can match differently.
		if (filters.NameKeywords.IsNotNullOrEmpty())
		{
			conditions.Add("(name like '%' + @NameKeywords + '%' or sku = @NameKeywords or barcode = @NameKeywords)");
			searchDbQueryObj.EsQueryContainer &= searchDbQueryObj.EsQueryDescriptor.MultiMatch(m =>
				m.Query(filters.NameKeywords).Fields(f => f.Fields("name", "sku", "barcode")));
		}

		if (filters.ProductCategoryId > 0)
		{
			conditions.Add("productCategoryId = @ProductCategoryId");
			searchDbQueryObj.EsQueryContainer &=
				searchDbQueryObj.EsQueryDescriptor.Term(p => p.ProductCategoryId, filters.ProductCategoryId);
		}

		// With no filter set, the condition is an empty string.
		searchDbQueryObj.Query = string.Join(" and ", conditions);
		// Paging and order apply only to the search request: page 2 of 20 starts at hit 40, while
		// a page size of zero or less starts at 0 and takes up to 1000 hits, highest SortOrder
		// first.
		searchDbQueryObj.EsSearchDescriptor = new SearchDescriptor<Product>()
			.Index(PlatformIndex.FindDefaultSearchIndexName(typeof(Product)))
			.From(filters.PageSize > 0 ? filters.PageIndex * filters.PageSize : 0)
			.Size(filters.PageSize > 0 ? filters.PageSize : 1000)
			.Query(q => searchDbQueryObj.EsQueryContainer)
			.Sort(s => s.Descending(p => p.SortOrder));
		return searchDbQueryObj;
	}
}
