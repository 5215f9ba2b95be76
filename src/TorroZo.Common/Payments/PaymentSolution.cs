/*
 * Defines an account's payment solution: its type, a display name and its settings held as JSON
 * text. The enum lists the solution types it can be.
 */
namespace TorroZo.Common.Payments;

public class PaymentSolution : BaseEntity
{
    public long AccountId { get; set; }

    public PaymentSolutionType SolutionType { get; set; }

    public string DisplayName { get; set; }

    public string SolutionSettingJson { get; set; }
}

public class PaymentSolutionCollection : BaseEntityCollection<PaymentSolution>
{
}

public enum PaymentSolutionType
{
    StripeApiV1 = 1,
    PaypalExpressWebApi = 2,
    PaypalSubscriptionInitialChargePayment = 3
}
