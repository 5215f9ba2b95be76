/*
 * Reads, creates and activates the themes bought for a site, stored as rows tied to that site.
 * Creation stamps the purchase time and Active status. Activation clears every active flag on the
 * site and then sets the chosen theme's flag, within one transaction.
 */
using System;
using System.Threading.Tasks;
using TorroZo.Common.Sites;
using TorroZo.Restme.Dapper;
using static TorroZo.Restme.Dapper.QueryExtensions;

namespace TorroZo.Data.Sites;

public class OSiteThemeCommand
{
    /// <summary>
    /// Returns an empty collection rather than null for a non-positive site id. Only themes with
    /// status 10 are listed.
    /// </summary>
    public static async Task<OSiteThemeCollection> GetPurchasedThemesAsync(long siteId)
    {
        if (siteId <= 0)
        {
            return new OSiteThemeCollection();
        }

        using var db = new DbCentre();
        {
            return await db.OSiteThemes
                .Query("SiteId = @SiteId and Status = 10")
                .Params(new
                {
                    siteId
                })
                .FetchAsync<OSiteTheme, OSiteThemeCollection>();
        }
    }

    public static async Task<bool> ActivateThemeAsync(long siteId, long themeId)
    {
        if (siteId <= 0 || themeId <= 0)
        {
            return false;
        }

        using (var db = new DbCentre())
        {
            using (var dbTransaction = await db.GetDbTransactionAsync())
            {
                // Both updates share one transaction. If the second matches no row, for instance a
                // theme that belongs to another site, false is returned before Commit, so the
                // clearing above is not committed.
                await db.OSiteThemes.FullQuery("update OSiteThemes set isActive=0 where SiteId=@SiteId")
                    .Params(new { siteId })
                    .ExecuteAsync();

                int rows = await db.OSiteThemes.FullQuery(
                        "update OSiteThemes set isActive = 1 where SiteId=@SiteId and Id=@ThemeId")
                    .Params(new { siteId, themeId })
                    .ExecuteAsync();
                if (rows <= 0)
                {
                    return false;
                }

                dbTransaction.Commit();
                var site = await OSiteCommand.GetOSiteAsync(siteId, true);

                return true;
            }
        }
    }

    public static async Task<OSiteTheme> GetThemeAsync(long themeId)
    {
        if (themeId <= 0)
        {
            return null;
        }

        using (var db = new DbCentre())
        {
            return await db.OSiteThemes.Query("Id=@ThemeId")
                .Params(new { themeId })
                .FetchAsync();
        }
    }

    public static async Task<bool> UpgradeThemeAsync(long siteId, long themeId)
    {
        return false;
    }

    /// <summary>
    /// Needs a positive SiteId and ThemeTemplateId. The caller's object is stamped with the current
    /// UTC purchase time and Active status, inserted, and then re-read by its new id. Returns null
    /// when validation or the insert fails.
    /// </summary>
    public static async Task<OSiteTheme> CreateThemeAsync(OSiteTheme themeToPurchase)
    {
        if (!(themeToPurchase?.SiteId > 0) || !(themeToPurchase?.ThemeTemplateId > 0))
        {
            return null;
        }

        using (var db = new DbCentre())
        {
            themeToPurchase.PurchasedOnUtc = DateTime.UtcNow;
            themeToPurchase.Status = EntityStatus.Active;
            using (var dbTransaction = await db.GetDbTransactionAsync())
            {
                long themeId = await db.OSiteThemes.Insert(themeToPurchase)
                    .ExecuteInsertAsync();
                if (themeId <= 0)
                {
                    return null;
                }

                dbTransaction.Commit();

                return await GetThemeAsync(themeId);
            }
        }
    }
}
