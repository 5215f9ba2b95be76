/*
 * Reads and writes cart rows through DbCentre's query builder. Rows are keyed by account, cart
 * type and a shopper identity: a user id, a cart fingerprint or a cookie id. Each public method
 * opens its own DbCentre. The add and update paths commit a transaction and then re-read the row
 * through GetCartItemAsync. In the list and add paths, a positive user id takes precedence and the
 * fingerprint and cookie id are cleared.
 */
using System.Diagnostics.CodeAnalysis;
using TorroZo.Common.Sites;
using Dapper;
using TorroZo.Restme.Dapper;
using TorroZo.Restme.Dapper.Common;

namespace TorroZo.Data.Sites;

public class CartItemCommand
{
	/// <summary>
	/// Returns one page of items, newest Id first. An account id of zero or less gives an empty
	/// collection without a query. The shopper is matched by the first identifier present, in the
	/// order user id, fingerprint, cookie id.
	/// </summary>
	public static async Task<CartItemCollection> GetCartItemsAsync(int pageIndex, int pageSize,
		CartType cartType, long accountId,
		long siteId = 0, long userId = 0, string cartFingerprint = null, Guid cookieId = default,
		long productId = 0, long productVariantId = 0
		, Dictionary<long, string> attributeValues = null)
	{
		var items = new CartItemCollection();
		if (accountId <= 0)
		{
			return items;
		}

		if (userId > 0)
		{
			cartFingerprint = null;
			cookieId = Guid.Empty;
		}

		using var db = new DbCentre();
		var whereCondition = "cartType = @CartType and accountId = @accountId";
		if (siteId > 0) whereCondition += " and SiteId=@SiteId";
		if (userId > 0) whereCondition += " and UserId=@UserId";
		else if (cartFingerprint.IsNotNullOrEmpty()) whereCondition += " and CartFingerprint = @cartFingerprint";
		else if (cookieId.IsNotNullOrEmpty()) whereCondition += " and CookieId=@CookieId";
		if (productId > 0) whereCondition += " and productId = @ProductId";
		if (productVariantId > 0) whereCondition += " and ProductVariantId=@productVariantId";
		// Drops rows whose product, or whose variant, has a status other than 10. A null variant
		// is compared as 0.
		whereCondition +=
			" and productId not in (select id from products where status <>10) and ISNULL(productVariantId,0) not in (select id from productVariants where status<>10)";
		var parameters = new DynamicParameters(new
		{
			CartType = cartType,
			cartFingerprint,
			siteId,
			userId,
			cookieId,
			accountId,
			productId,
			productVariantId
		});
		// Each attribute adds two LIKE tests: the key is written into the SQL and the value goes
		// through a numbered parameter. For key 7 and value 50%, this gives '%:7%' and
		// attributeValue0 = %:"50[%]"%.
		if (attributeValues?.Count > 0)
		{
			var index = 0;
			foreach (var attribute in attributeValues)
			{
				var parameterName = "attributeValue" + index++;
				whereCondition +=
					$" and JsonAttributeValues like '%:{attribute.Key}%' and JsonAttributeValues like @{parameterName}";
				parameters.Add(parameterName, $"%:\"{EscapeLikePattern(attribute.Value)}\"%");
			}
		}

		items = await db.CartItems
			.Query(whereCondition)
			.Params(parameters)
			.Paginated(pageIndex, pageSize, orderBy: "Id desc")
			.FetchAsync<CartItem, CartItemCollection>();
		return items;
	}

	/// <summary>
	/// Escapes LIKE wildcards by putting them in brackets. [ is handled first so the brackets added
	/// for % and _ are not escaped again. For example, a_b becomes a[_]b, and null becomes an empty
	/// string.
	/// </summary>
	private static string EscapeLikePattern(string value)
	{
		return (value ?? string.Empty)
			.Replace("[", "[[]")
			.Replace("%", "[%]")
			.Replace("_", "[_]");
	}

	/// <summary>
	/// Returns null when no identifier is set, when site and account are both unset, or when
	/// product, quantity or unit is not positive.
	/// </summary>
	public static async Task<CartItem> AddNewItemAsync(CartItem item)
	{
		if (
			(!(item?.UserId > 0) && !(item?.CookieId.IsNotNullOrEmpty() ?? false) &&
			 !(item?.CartFingerprint.IsNotNullOrEmpty() ?? false))
			|| !((item?.SiteId > 0 || item?.AccountId > 0) && item?.ProductId > 0
													   && item?.Quantity > 0 && item?.QuantityMeasureUnitId > 0))
		{
			return null;
		}

		using var db = new DbCentre();
		var trans = await db.GetDbTransactionAsync();
		try
		{
			if (item.UserId > 0)
			{
				item.CartFingerprint = null;
				item.CookieId = Guid.Empty;
			}

			// Finds a row with the same shopper, cart type, account, site, unit, product and
			// variant. The cookie clause is added only when a cookie id is set.
			var currentCartItem = await db.CartItems
				.Query(@" (userId = @userId or ISNULL(cartFingerprint,'-') = @cartFingerprint" + (item.CookieId.IsNotNullOrEmpty() ? " or cookieId = @cookieId" : "") + @") and cartType = @cartType and accountId = @accountId and siteId = @siteId and quantityMeasureUnitId = @quantityMeasureUnitId and productId = @productId and ISNULL(productVariantId,0) = @productVariantId"
					)
				.Params(new
				{
					userId = item.UserId,
					productId = item.ProductId,
					productVariantId = item.ProductVariantId,
					cartFingerprint = item.CartFingerprint,
					cookieId = item.CookieId,
					cartType = item.CartType,
					accountId = item.AccountId,
					siteId = item.SiteId,
					quantityMeasureUnitId = item.QuantityMeasureUnitId
				})
				.FetchAsync<CartItem>();
			// A match takes on the added quantity instead of a new row being inserted: 2 existing
			// plus 3 added is saved as 5.
			if (currentCartItem?.Id > 0)
			{
				currentCartItem.Quantity += item.Quantity;
				await db.CartItems.Update(currentCartItem, "Id = @Id").ExecuteScalarAsync<int>();
				trans.Commit();
				return currentCartItem;
			}

			// After commit, the inserted row is read back on a separate connection. A non-positive
			// key returns null, and the transaction is disposed without a commit.
			var newId = await db.CartItems.Insert(item, grabKey: true).ExecuteInsertAsync();
			if (newId > 0)
			{
				trans.Commit();
				return await GetCartItemAsync(newId);
			}

			return null;
		}
		finally
		{
			trans.Dispose();
		}
	}

	public static async Task<CartItem> GetCartItemAsync(long cartItemId)
	{
		if (cartItemId <= 0) return null;
		using var db = new DbCentre();
		return await db.CartItems
			.Query("Id = @CartItemId")
			.Params(new { CartItemId = cartItemId })
			.FetchAsync<CartItem>();
	}

	/// <summary>
	/// An empty list returns null rather than an empty sequence. Dapper expands the list into the
	/// IN clause.
	/// </summary>
	public static async Task<IEnumerable<CartItem>> GetCustomerCartItemAsync(List<long> cartItemIds)
	{
		if (cartItemIds.Count() <= 0) return null;
		using var db = new DbCentre();
		return await db.CartItems
			.Query("Id IN @CartItemId")
			.Params(new { CartItemId = cartItemIds })
			.FetchEnumerableAsync<CartItem>();
	}

	/// <summary>
	/// Applies AddNewItemAsync's checks plus a positive Id, then overwrites the row by Id. If no
	/// row is affected, it returns null without committing.
	/// </summary>
	public static async Task<CartItem> UpdateCartItemAsync(CartItem item)
	{
		if ((!(item?.UserId > 0) && !(item?.CookieId.IsNotNullOrEmpty() ?? false) &&
			 !(item?.CartFingerprint.IsNotNullOrEmpty() ?? false))
			|| !((item?.SiteId > 0 || item?.AccountId > 0) && item?.ProductId > 0
													   && item?.Quantity > 0 && item?.QuantityMeasureUnitId > 0
													   && item?.Id > 0))
		{
			return null;
		}

		using var db = new DbCentre();
		var trans = await db.GetDbTransactionAsync();
		try
		{
			var result = await db.CartItems.Update(item, "Id=@Id")
				.ExecuteAsync();
			if (result <= 0) return null;
			trans.Commit();
			return await CartItemCommand.GetCartItemAsync(item.Id);
		}
		finally
		{
			trans.Dispose();
		}
	}

	/// <summary>
	/// Deletes the cart-type-10 rows for this product and unit that match any given identifier. A
	/// null stored variant matches every requested variant, because ISNULL falls back to the
	/// parameter.
	/// </summary>
	private static async Task RemoveWishlistItemAsync(long productId,
		long productVariantId, long userId, string fingerprint, Guid cookieId,
		long quantityMeasureUnitId, DbCentre db)
	{
		if (userId > 0 || fingerprint.IsNotNullOrEmpty() || cookieId.IsNotNullOrEmpty())
		{
			await db.CartItems
				.FullQuery(
					@" delete from OSiteCartItems where (userId = @userId or cartFingerprint = @fingerprint" + (cookieId.IsNotNullOrEmpty() ? " or cookieId=@cookieId" : "") + @")  and cartType = 10 and productId = @productId and ISNULL(productVariantId, @productVariantId) = @productVariantId  and quantityMeasureUnitId = @quantityMeasureUnitId")
				.Params(new
				{
					quantityMeasureUnitId,
					productId,
					productVariantId,
					userId,
					fingerprint,
					cookieId
				})
				.ExecuteAsync();
		}
	}

	/// <summary>
	/// Returns true when the row is absent afterwards, including when it never existed.
	/// </summary>
	public static async Task<bool> DeleteCartItemAsync(long cartItemId)
	{
		if (cartItemId <= 0)
		{
			return false;
		}

		using var db = new DbCentre();
		if ((await GetCartItemAsync(cartItemId))?.Id > 0)
		{
			if (await db.CartItems.Delete("Id=@Id")
				    .Params(new { Id = cartItemId })
				    .ExecuteAsync() <= 0)
			{
				return false; // Failed to delete item
			}
		}

		return true;
	}

	/// <summary>
	/// The ids are joined into the IN list, so 3 and 8 give id in (3,8).
	/// </summary>
	public static async Task<bool> ClearCustomerCartAsync(List<long> cartItemIds)
	{
		if (cartItemIds.Count() <= 0) return false;
		using var db = new DbCentre();
		return await db.CartItems
			.FullQuery("delete from OSiteCartItems where id in (" + string.Join(',', cartItemIds) + ")")
			.ExecuteAsync() > 0;
	}

	/// <summary>
	/// Deletes the shopper's rows of one cart type, optionally within one site. Commits only when
	/// rows were deleted; otherwise the using block disposes the transaction and the method returns
	/// false.
	/// </summary>
	public static async Task<bool> ClearCartItemsAsync(long accountId, CartType cartType, long userId,
		string fingerprint, Guid cookieId, long siteId = 0)
	{
		if (accountId > 0)
		{
			if (userId > 0 || fingerprint.IsNotNullOrEmpty() || cookieId.IsNotNullOrEmpty())
			{
				using (var db = new DbCentre())
				{
					using (var trans = await db.GetDbTransactionAsync())
					{
						var query =
							"delete from OSiteCartItems where accountId = @accountId and  cartType=@cartType ";
						if (siteId > 0)
						{
							query += " and siteId=@siteId";
						}

						query += " and (userId = @userId or cartFingerprint=@fingerprint" + (cookieId.IsNotNullOrEmpty() ? " or cookieId=@cookieId" : "") + ")";
						var opResult = await db.CartItems
							.FullQuery(query)
							.Params(new { accountId, cartType, userId, fingerprint, cookieId, siteId })
							.ExecuteAsync();
						if (opResult > 0)
						{
							trans.Commit();
							return true;
						}
					}
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Gives the user id to this fingerprint's rows that have no user yet, and moves them to siteId
	/// when it is positive. Rows that already belong to a user are left alone.
	/// </summary>
	public static async Task BindCartItemsToUserAsync(long accountId, string deviceFingerprint,
		long identityUserId, long siteId = 0)
	{
		if (accountId > 0 && deviceFingerprint.IsNotNullOrEmpty() && identityUserId > 0)
		{
			using (var db = new DbCentre())
			{
				await db.CartItems.FullQuery(
						"update OSiteCartItems set UserId=@identityUserId" +
						(siteId > 0 ? ",SiteId=@siteId" : "")
						+ " where AccountId=@accountId and CartFingerprint=@deviceFingerprint and UserId is null")
					.Params(new
					{
						accountId, siteId, deviceFingerprint, identityUserId
					}).ExecuteAsync();
			}
		}
	}
}
