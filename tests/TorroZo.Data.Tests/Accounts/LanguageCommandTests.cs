/*
 * Checks LanguageCommand's site and account associations. Three languages are inserted, two active
 * and one inactive, and each association call is judged by the languages it returns. Each call
 * replaces the earlier set for that site or account, as the second site call shows.
 */
using TorroZo.Common.Directory;
using TorroZo.Data.Languages;

namespace TorroZo.Data.Tests.Accounts;

[Collection("db")]
public class LanguageCommandTests
{
    [Fact]
    public async Task Sites_and_accounts_enable_active_languages_and_drop_them_again()
    {
        using var db = new DbCentre();
        var english = await db.Languages.Insert(new Language { Status = EntityStatus.Active }).ExecuteInsertAsync();
        var french = await db.Languages.Insert(new Language { Status = EntityStatus.Active }).ExecuteInsertAsync();
        var latin = await db.Languages.Insert(new Language { Status = EntityStatus.Inactive }).ExecuteInsertAsync();
        var site = Random.Shared.NextInt64(1, long.MaxValue);
        var account = Random.Shared.NextInt64(1, long.MaxValue);

        // The inactive language is left out of the result, so only the two active ones come back.
        Assert.Equal([english, french], (await LanguageCommand.AssociateLanguageToSiteAsync(site, [english, french, latin])).Select(l => l.Id).Order());
        Assert.Equal([french], (await LanguageCommand.AssociateLanguageToSiteAsync(site, [french])).Select(l => l.Id));
        Assert.Equal([english], (await LanguageCommand.AssociateLanguageToAccountAsync(account, [english])).Select(l => l.Id));
        // An empty list clears the account's languages and returns none.
        Assert.Empty(await LanguageCommand.AssociateLanguageToAccountAsync(account, []));
        Assert.Contains(french, (await LanguageCommand.GetAllLanguagesInSystemAsync()).Select(l => l.Id));
        // Site id 0 associates nothing and returns an empty list.
        Assert.Empty(await LanguageCommand.AssociateLanguageToSiteAsync(0, [english]));
    }
}
