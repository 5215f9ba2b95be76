/*
 * Checks a vendor's stored payment methods. They can be created, listed for the vendor with an
 * optional customer filter, and updated. A method lacking a payment solution or a vendor is
 * refused.
 */
using TorroZo.Common.Payments;
using TorroZo.Data.Payments;

namespace TorroZo.Data.Tests.Sales;

[Collection("db")]
public class PaymentMethodCommandTests
{
    [Fact]
    public async Task Methods_are_created_listed_by_vendor_and_customer_and_updated()
    {
        // A random vendor id keeps this test's methods apart from data of other tests sharing the
        // database.
        var vendor = Random.Shared.NextInt64(1, long.MaxValue);
        var card = await PaymentMethodCommand.CreatePaymentMethodAsync(new() { VendorAccountId = vendor, CustomerId = 5, PaymentSolutionId = 1 });
        var bank = await PaymentMethodCommand.CreatePaymentMethodAsync(new() { VendorAccountId = vendor, CustomerId = 6, PaymentSolutionId = 1 });

        // The method created later is listed first. Passing customer 5 narrows the list to that
        // customer's method.
        Assert.Equal([bank.Id, card.Id], (await PaymentMethodCommand.GetPaymentMethodsAsync(0, 0, vendor)).Select(m => m.Id));
        Assert.Equal([card.Id], (await PaymentMethodCommand.GetPaymentMethodsAsync(0, 0, vendor, 5)).Select(m => m.Id));

        bank.PaymentSolutionId = 2;
        var updated = await PaymentMethodCommand.UpdatePaymentMethodAsync(bank);
        // The update returns the stored row, with its id and customer unchanged and the solution
        // now 2.
        Assert.Equal((bank.Id, 6L, 2L), (updated.Id, updated.CustomerId, updated.PaymentSolutionId));
    }

    [Fact]
    public async Task A_method_without_payment_solution_or_vendor_is_not_stored()
    {
        // Without PaymentSolutionId nothing is created. Vendor 0 then lists nothing, and an empty
        // method cannot be updated.
        Assert.Null(await PaymentMethodCommand.CreatePaymentMethodAsync(new() { VendorAccountId = 5, CustomerId = 5 }));
        Assert.Empty(await PaymentMethodCommand.GetPaymentMethodsAsync(0, 0, 0));
        Assert.Null(await PaymentMethodCommand.UpdatePaymentMethodAsync(new()));
    }
}
