/*
 * Seeds the rows the shipping and promotion tests need, either through the commands or by direct
 * SQL inserts, and returns their ids.
 */
using TorroZo.Common.Shipping;
using TorroZo.Data.Shippings;

namespace TorroZo.Data.Tests.Shipping;

// Records of this and other areas that the tests only need the ids of.
internal static class Seed
{
    /// <summary>
    /// Gives a random positive id. Tests use it for accounts and for site, channel or location ids,
    /// so their rows don't meet those of other tests.
    /// </summary>
    public static long Account() => Random.Shared.NextInt64(1, long.MaxValue);

    public static async Task<ShippingMethod> MethodAsync(long account, string name, int sortOrder = 0) =>
        await ShippingMethodCommand.CreateShippingMethodAsync(new ShippingMethod
            { AccountId = account, Name = name, SortOrder = sortOrder });

    public static async Task<long> RowAsync(string insert, object values)
    {
        using var db = new DbCentre();
        // Appending "returning Id" makes the insert yield the new row's id as a scalar.
        return await db.ExecuteScalarAsync<long>(insert + " returning Id", values);
    }

    /// <summary>
    /// The ISO code defaults to null.
    /// </summary>
    public static Task<long> CountryAsync(string name, string code = null) =>
        RowAsync("insert into Countries (Status, Name, ThreeLetterIsoCode) values (10, @name, @code)", new { name, code });
}
