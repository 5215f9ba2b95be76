using TorroZo.Common.Directory;

namespace TorroZo.Data.Tests.Customers;

[Collection("db")]
public class CurrencyCommandTests
{
    private static async Task<long> CurrencyAsync(string code, bool systemDefined)
    {
        using var db = new DbCentre();
        return await db.ExecuteScalarAsync<long>("insert into Currencies (Name, Display, ThreeLetterCode, " +
            "SystemDefined, Status) values (@code, @code, @code, @systemDefined, 10) returning Id", new { code, systemDefined });
    }

    [Fact]
    public async Task An_account_takes_currencies_one_base_at_most_and_their_rates_are_updated()
    {
        var account = Random.Shared.NextInt64(1, long.MaxValue);
        var eur = await CurrencyAsync("EUR", true);
        var usd = await CurrencyAsync("USD", true);
        var own = await CurrencyAsync("XYZ", false);

        var global = (await CurrencyCommand.GetTorroZoGlobalCurrenciesAsync(true)).Select(c => c.Id).ToList();
        Assert.True(global.Contains(eur) && global.Contains(usd) && !global.Contains(own));
        var euro = await CurrencyCommand.CreateOrUpdateAccountCurrency(new AccountCurrency
            { AccountId = account, Id = eur, IsBaseCurrency = true, ExchangeRateToBaseCurrency = 1 });
        Assert.Equal((eur, account, true), (euro.Id, euro.AccountId, euro.IsBaseCurrency));
        await CurrencyCommand.CreateOrUpdateAccountCurrency(new AccountCurrency
            { AccountId = account, Id = usd, ExchangeRateToBaseCurrency = 1.1m });
        Assert.Null(await CurrencyCommand.CreateOrUpdateAccountCurrency(new AccountCurrency
            { AccountId = account, Id = own, IsBaseCurrency = true }));

        var dollar = await CurrencyCommand.CreateOrUpdateAccountCurrency(new AccountCurrency
            { AccountId = account, Id = usd, ExchangeRateToBaseCurrency = 1.2m });
        Assert.Equal(1.2m, dollar.ExchangeRateToBaseCurrency);
        var mine = await CurrencyCommand.GetAccountCurrenciesAsync(account, skipCache: true);
        Assert.Equal([("EUR", 1m, "EUR"), ("USD", 1.2m, "EUR")],
            mine.Select(c => (c.ThreeLetterCode, c.ExchangeRateToBaseCurrency, c.BaseCurrencyDisplay)));
        Assert.Null(await CurrencyCommand.CreateOrUpdateAccountCurrency(new AccountCurrency { Id = eur }));
    }
}
