/*
 * Keeps the rows that link a shipping method to a country: an upsert keyed on the ShippingMethodId
 * and CountryId pair, deleting one pair or every pair for a method, and a paged search within one
 * method. Each write opens its own DbCentre and transaction and commits only after the write
 * succeeds. It then calls CountryCommand.GetEnabledCountriesByShippingMethodAsync with true for
 * the same method and discards the result.
 */
using TorroZo.Common.Shipping;
using TorroZo.Data.Countries;
using TorroZo.Restme.Dapper;

namespace TorroZo.Data.Shippings;

public class ShippingMethodCountryCommand
{
    /// <summary>
    /// Throws TorroZoDbException for a null model or a ShippingMethodId of zero or less; CountryId
    /// is not checked and the db argument is not read.
    /// </summary>
    private static void Validate(ShippingMethodCountry model, DbCentre db)
    {
        if (model is null)
        {
            throw new TorroZoDbException("The model is null");
        }
        if (model.ShippingMethodId <= 0)
        {
            throw new TorroZoDbException("ShippingMethod id is required.");
        }
    }

    public static async Task<ShippingMethodCountry> CreateShippingMethodCountry(ShippingMethodCountry model)
    {
        using var db = new DbCentre();
        var trans = await db.GetDbTransactionAsync();

        try
        {
            // Runs inside the try, so a validation failure still disposes the uncommitted
            // transaction in finally.
            Validate(model, db);
            // Looking up the same method and country pair makes this an upsert: a second call with
            // that pair updates the row instead of adding another.
            var existing = await db.ShippingMethodCountries
                .Query("ShippingMethodId = @ShippingMethodId and CountryId=@CountryId")
                .Params(new { model.ShippingMethodId, model.CountryId })
                .FetchAsync<ShippingMethodCountry>();
            if (existing is null)
            {
                await db.ShippingMethodCountries.Insert(model).ExecuteInsertAsync();
            }
            else
            {
                await db.ShippingMethodCountries.Update(model, "ShippingMethodId = @ShippingMethodId and CountryId=@CountryId")
                    .ExecuteAsync();
            }

            trans.Commit();
            // Made only after Commit, so it runs after the change is committed; its return value
            // is not used.
            _ = await CountryCommand.GetEnabledCountriesByShippingMethodAsync(model.ShippingMethodId, true);
            // Returns the caller's own model instance, not a row read back from the database.
            return model;
        }
        finally
        {
            trans?.Dispose();
        }
    }

    public static async Task<bool> DeleteShippingMethodCountry(ShippingMethodCountry model)
    {
        using var db = new DbCentre();
        var trans = await db.GetDbTransactionAsync();

        try
        {
            var result = await db.ShippingMethodCountries.Delete("ShippingMethodId = @ShippingMethodId and CountryId=@CountryId")
                .Params(new { model.ShippingMethodId, model.CountryId }).ExecuteAsync();
            // When no row matched, finally disposes the transaction without Commit, the country
            // call is skipped and false is returned.
            if (result > 0)
            {
                trans.Commit();
                _ = await CountryCommand.GetEnabledCountriesByShippingMethodAsync(model.ShippingMethodId, true);
                return true;
            }

            return false;
        }
        finally
        {
            trans?.Dispose();
        }
    }

    public static async Task<ShippingMethodCountryCollection> GetShippingMethodCountriesAsync(ShippingMethodCountryQuery sea)
    {
        using var db = new DbCentre();
        var strWhere = "ShippingMethodId = @ShippingMethodId";
        // Keywords match whole values, not substrings: "FRA" matches a CountryThreeLetterIsoCode
        // of "FRA" but not a longer CountryName that contains it.
        if (sea.NameKeywords.IsNotNullOrEmpty())
        {
            strWhere += " and (CountryName=@NameKeywords or CountryThreeLetterIsoCode=@NameKeywords)";
        }

        var dbQuery = db.ShippingMethodCountries.Query(strWhere)
            .Params(sea);
        // The default sort is written back onto the caller's query object.
        if (sea.Sort.IsNullOrEmpty())
        {
            sea.Sort = "CountryName asc";
        }

        return await dbQuery.Paginated(sea.PageIndex, sea.PageSize, sea.Sort)
            .FetchAsync<ShippingMethodCountry, ShippingMethodCountryCollection>();
    }

    public static async Task<bool> ClearShippingMethodCountryAsync(long shippingMethodId)
    {
        // A method id of zero or less returns false without opening a connection.
        if (shippingMethodId > 0)
        {
            using var db = new DbCentre();
            using (var trans = await db.GetDbTransactionAsync())
            {
                var result = await db.ShippingMethodCountries.Delete("ShippingMethodId = @shippingMethodId")
                    .Params(new { shippingMethodId }).ExecuteAsync();
                if (result > 0)
                {
                    trans.Commit();
                    _ = await CountryCommand.GetEnabledCountriesByShippingMethodAsync(shippingMethodId, true);
                    return true;
                }
            }
        }

        return false;
    }
}
