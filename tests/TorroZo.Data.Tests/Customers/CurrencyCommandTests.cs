/*
 * Checks how an account takes currencies from the global list and keeps their exchange rates to
 * its base currency. It also checks that the fiat-only list and the full list of an account are
 * not served in place of each other. Currency rows are inserted with plain SQL, marked
 * system-defined or not, with a currency type.
 */
using TorroZo.Common.Directory;

namespace TorroZo.Data.Tests.Customers;

[Collection("db")]
public class CurrencyCommandTests
{
    /// <summary>
    /// By default this makes a system-defined currency of type 0. The second test passes type 1 for
    /// the currency it expects the fiat-only list to drop.
    /// </summary>
    private static async Task<long> CurrencyAsync(string code, bool systemDefined = true, int currencyType = 0)
    {
        using var db = new DbCentre();
        return await db.ExecuteScalarAsync<long>("insert into Currencies (Name, Display, ThreeLetterCode, SystemDefined, " +
            "Status, CurrencyType) values (@code, @code, @code, @systemDefined, 10, @currencyType) returning Id",
            new { code, systemDefined, currencyType });
    }

    [Fact]
    public async Task An_account_takes_currencies_one_base_at_most_and_their_rates_are_updated()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var (eur, usd, own) = (await CurrencyAsync("EUR"), await CurrencyAsync("USD"), await CurrencyAsync("XYZ", false));
        Task<AccountCurrency> SaveAsync(long id, decimal rate, bool isBase = false) => CurrencyCommand
            .CreateOrUpdateAccountCurrency(new() { AccountId = account, Id = id, ExchangeRateToBaseCurrency = rate, IsBaseCurrency = isBase });

        var global = (await CurrencyCommand.GetTorroZoGlobalCurrenciesAsync(true)).Select(c => c.Id).ToList();
        // A currency inserted with systemDefined false does not appear in the global list.
        Assert.True(global.Contains(eur) && global.Contains(usd) && !global.Contains(own));
        var euro = await SaveAsync(eur, 1, true);
        Assert.Equal((eur, account, true), (euro.Id, euro.AccountId, euro.IsBaseCurrency));
        await SaveAsync(usd, 1.1m);
        // A currency that is not system-defined, saved as a further base while EUR is already the
        // base, is refused, and the save returns null.
        Assert.Null(await SaveAsync(own, 1, true));
        Assert.True((await SaveAsync(eur, 1, true)).IsBaseCurrency); // the base currency saved again
        // Saving USD again changes its rate in place, as the account list below holds one USD row
        // at 1.2.
        Assert.Equal(1.2m, (await SaveAsync(usd, 1.2m)).ExchangeRateToBaseCurrency);

        var mine = await CurrencyCommand.GetAccountCurrenciesAsync(account, skipCache: true);
        // Each currency of the account carries its base currency's display, here EUR, with the
        // rate as last saved.
        Assert.Equal([("EUR", 1m, "EUR"), ("USD", 1.2m, "EUR")],
            mine.Select(c => (c.ThreeLetterCode, c.ExchangeRateToBaseCurrency, c.BaseCurrencyDisplay)));
        // A save without an account id returns null.
        Assert.Null(await CurrencyCommand.CreateOrUpdateAccountCurrency(new AccountCurrency { Id = eur }));
    }

    [Fact]
    public async Task The_fiat_only_and_the_full_list_of_an_account_are_not_served_for_each_other()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        foreach (var id in new[] { await CurrencyAsync("EUR"), await CurrencyAsync("BTC", currencyType: 1) })
            await CurrencyCommand.CreateOrUpdateAccountCurrency(new() { AccountId = account, Id = id, ExchangeRateToBaseCurrency = 1 });
        async Task<IEnumerable<string>> Codes(bool fiatOnly) =>
            (await CurrencyCommand.GetAccountCurrenciesAsync(account, fiatCurrencyOnly: fiatOnly)).Select(c => c.ThreeLetterCode);

        Assert.Equal(["EUR"], await Codes(true));
        await Task.Delay(100); // a list read from the database is cached in the background
        Assert.Equal(["BTC", "EUR"], await Codes(false));
        await Task.Delay(100);
        // The fiat-only list read again after the full list was cached still holds only EUR, so
        // one cached list is not served for the other.
        Assert.Equal(["EUR"], await Codes(true));
    }
}
