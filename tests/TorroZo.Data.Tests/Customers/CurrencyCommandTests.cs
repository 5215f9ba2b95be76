using TorroZo.Common.Directory;

namespace TorroZo.Data.Tests.Customers;

[Collection("db")]
public class CurrencyCommandTests
{
    private static async Task<long> CurrencyAsync(string code, bool systemDefined = true)
    {
        using var db = new DbCentre();
        return await db.ExecuteScalarAsync<long>("insert into Currencies (Name, Display, ThreeLetterCode, SystemDefined, " +
            "Status) values (@code, @code, @code, @systemDefined, 10) returning Id", new { code, systemDefined });
    }

    [Fact]
    public async Task An_account_takes_currencies_one_base_at_most_and_their_rates_are_updated()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var (eur, usd, own) = (await CurrencyAsync("EUR"), await CurrencyAsync("USD"), await CurrencyAsync("XYZ", false));
        Task<AccountCurrency> SaveAsync(long id, decimal rate, bool isBase = false) => CurrencyCommand
            .CreateOrUpdateAccountCurrency(new() { AccountId = account, Id = id, ExchangeRateToBaseCurrency = rate, IsBaseCurrency = isBase });

        var global = (await CurrencyCommand.GetTorroZoGlobalCurrenciesAsync(true)).Select(c => c.Id).ToList();
        Assert.True(global.Contains(eur) && global.Contains(usd) && !global.Contains(own));
        var euro = await SaveAsync(eur, 1, true);
        Assert.Equal((eur, account, true), (euro.Id, euro.AccountId, euro.IsBaseCurrency));
        await SaveAsync(usd, 1.1m);
        Assert.Null(await SaveAsync(own, 1, true));
        Assert.True((await SaveAsync(eur, 1, true)).IsBaseCurrency); // the base currency saved again
        Assert.Equal(1.2m, (await SaveAsync(usd, 1.2m)).ExchangeRateToBaseCurrency);

        var mine = await CurrencyCommand.GetAccountCurrenciesAsync(account, skipCache: true);
        Assert.Equal([("EUR", 1m, "EUR"), ("USD", 1.2m, "EUR")],
            mine.Select(c => (c.ThreeLetterCode, c.ExchangeRateToBaseCurrency, c.BaseCurrencyDisplay)));
        Assert.Null(await CurrencyCommand.CreateOrUpdateAccountCurrency(new AccountCurrency { Id = eur }));
    }
}
