/*
 * Runs HealthCheckCommand against the database: a simple select must succeed, and the complex
 * check must return active site products created within the last 30 days, newest first, with
 * TotalRecordsCount equal to the number returned.
 */
using TorroZo.Common.Sites;
using TorroZo.Data.Platform;

namespace TorroZo.Data.Tests;

[Collection("db")]
public class HealthCheckTests
{
    [Fact]
    public async Task SelectQueryCheck_answers_from_the_database()
    {
        Assert.True(await HealthCheckCommand.SelectQueryCheckAsync());
    }

    [Fact]
    public async Task ComplexQueryCheck_finds_the_active_site_products_of_the_last_30_days_newest_first()
    {
        using var db = new DbCentre();
        // Four products straddle the rules: yesterday, now, 31 days ago (outside the window) and
        // now but Deleted.
        var recent = await db.OSiteProducts.Insert(new OSiteProduct
            { Status = EntityStatus.Active, CreatedOnUtc = DateTime.UtcNow.AddDays(-1) }).ExecuteInsertAsync();
        var newest = await db.OSiteProducts.Insert(new OSiteProduct
            { Status = EntityStatus.Active, CreatedOnUtc = DateTime.UtcNow }).ExecuteInsertAsync();
        var old = await db.OSiteProducts.Insert(new OSiteProduct
            { Status = EntityStatus.Active, CreatedOnUtc = DateTime.UtcNow.AddDays(-31) }).ExecuteInsertAsync();
        var deleted = await db.OSiteProducts.Insert(new OSiteProduct
            { Status = EntityStatus.Deleted, CreatedOnUtc = DateTime.UtcNow }).ExecuteInsertAsync();
        long[] mine = [recent, newest, old, deleted];

        var found = await HealthCheckCommand.ComplexQueryCheckAsync();

        // Only this test's ids are kept, so other rows in the table do not matter. Newest comes
        // before recent, while the 31-day-old and Deleted products are excluded.
        Assert.Equal([newest, recent], found.Select(p => p.Id).Where(mine.Contains));
        // The total matching the count returned shows the result is not paged.
        Assert.Equal(found.Count, found.TotalRecordsCount);
    }
}
