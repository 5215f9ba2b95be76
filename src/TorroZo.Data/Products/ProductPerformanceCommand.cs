/*
 * Saves and reads product performance rows keyed by product plus an optional site and sales
 * channel. UpdatePerformanceAsync looks for a row with the same key inside a transaction. If it
 * finds one, it reuses that row's Id and updates it; otherwise it inserts a new row. After
 * committing, it re-reads the stored row through one of the two getters, which build the same
 * WHERE filter.
 */
using System;
using System.Dynamic;
using System.Threading.Tasks;
using TorroZo.Restme.Dapper;
using TorroZo.Common.Products;

namespace TorroZo.Data.Products;

public static class ProductPerformanceCommand
{
	#region product performance queries and updates

	#region update product analytics stats

	public static async Task<ProductPerformance> UpdatePerformanceAsync(ProductPerformance performance)
	{
		// A null performance or a ProductId of 0 or less makes this false. The method then returns
		// null without opening the database. At least one of SalesChannelId or SiteId must also be
		// positive.
		if (performance?.ProductId > 0 &&
		    (performance.SalesChannelId > 0 || performance.SiteId > 0))
		{
			using var db = new DbCentre();
			{
				using var transaction = await db.GetDbTransactionAsync();

				// Keys of 0 are left out of the filter. For example, SiteId 0 with SalesChannelId
				// 5 matches rows for channel 5 at any site.
				var productPerformanceWhereString = "ProductId = @ProductId ";
				if (performance.SalesChannelId > 0)
				{
					productPerformanceWhereString += " and SalesChannelId = @SalesChannelId";
				}

				if (performance.SiteId > 0)
				{
					productPerformanceWhereString += " and SiteId = @SiteId";
				}

				var existingPerformance = await db.ProductPerformance.Query(productPerformanceWhereString)
					.Params(new
					{
						performance.ProductId,
						performance.SalesChannelId,
						performance.SiteId,
					}).FetchAsync();

				// The found Id overwrites any Id the caller supplied, so a matching key updates
				// that row rather than inserting a second one.
				if (existingPerformance is { Id: > 0 })
				{
					performance.Id = existingPerformance.Id;
				}

				if (performance.Id > 0)
				{
					var updatePerformanceResponse = await db.ProductPerformance.Update(performance, "Id = @Id")
						.Params(new { performance.Id })
						.ExecuteAsync();

					// Returns before Commit, so this change is never committed.
					if (updatePerformanceResponse <= 0)
					{
						return null;
					}

					transaction.Commit();
					return await GetProductPerformanceAsync(performance.ProductId, performance.SiteId,
						performance.SalesChannelId);
				}

				var insertPerformanceResponse = await db.ProductPerformance.Insert(performance).ExecuteInsertAsync();

				if (insertPerformanceResponse <= 0)
				{
					return null;
				}

				transaction.Commit();
				// The insert result is used as the new row's Id for the read-back.
				return await GetProductPerformanceByIdAsync(insertPerformanceResponse);
			}
		}

		return null;
	}

	#endregion

	#region get product performance stats

	static async Task<ProductPerformance> GetProductPerformanceByIdAsync(long performanceId)
	{
		if (performanceId > 0L)
		{
			using var db = new DbCentre();
			{
				return await db.ProductPerformance.Query("Id = @performanceId").Params(new { performanceId })
					.FetchAsync();
			}
		}

		return null;
	}

	public static async Task<ProductPerformance> GetProductPerformanceAsync(
		long productId, long siteId = 0, long salesChannelId = 0)
	{
		// A productId of 0 or less returns null without a query.
		if (productId > 0L)
		{
			using var db = new DbCentre();
			{
				var whereString = "ProductId = @ProductId ";
				if (salesChannelId > 0)
				{
					whereString += " and SalesChannelId = @SalesChannelId";
				}

				if (siteId > 0)
				{
					whereString += " and SiteId = @SiteId";
				}

				return await db.ProductPerformance.Query(whereString)
					.Params(new
					{
						productId,
						salesChannelId,
						siteId,
					})
					.FetchAsync();
			}
		}

		return null;
	}

	#endregion

	#endregion
}
